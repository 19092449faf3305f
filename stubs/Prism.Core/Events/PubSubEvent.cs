// Stand-in for Prism (Prism.Core): Prism.Events.PubSubEvent (no payload) and PubSubEvent<TPayload>.
using System;

namespace Prism.Events
{
    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action)
        {
            return Subscribe(action, ThreadOption.PublisherThread, false);
        }

        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption)
        {
            return Subscribe(action, threadOption, false);
        }

        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            return Subscribe(action, threadOption, keepSubscriberReferenceAlive, null);
        }

        /// <summary>The subscriber runs only when the filter (given null, as there is no payload) accepts; always when the filter is null.</summary>
        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<object> filter)
        {
            return AddSubscription(action, filter, threadOption, keepSubscriberReferenceAlive);
        }

        public void Unsubscribe(Action subscriber)
        {
            RemoveSubscription(subscriber);
        }

        public void Publish()
        {
            PublishInternal(new object[0]);
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action)
        {
            return Subscribe(action, ThreadOption.PublisherThread, false, null);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption)
        {
            return Subscribe(action, threadOption, false, null);
        }

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            return Subscribe(action, threadOption, keepSubscriberReferenceAlive, null);
        }

        /// <summary>The subscriber runs only for payloads that the filter accepts (every payload when the filter is null).</summary>
        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TPayload> filter)
        {
            return AddSubscription(action, filter, threadOption, keepSubscriberReferenceAlive);
        }

        public void Unsubscribe(Action<TPayload> subscriber)
        {
            RemoveSubscription(subscriber);
        }

        public void Publish(TPayload payload)
        {
            PublishInternal(new object[] { payload });
        }
    }
}
