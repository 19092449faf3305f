// Stand-in for Prism (Prism.Core): Prism.Events.EventBase, the subscription list behind PubSubEvent
// and PubSubEvent<T>. Subscribers are held weakly unless keepSubscriberReferenceAlive is true, so a
// dropped view model stops receiving events once it is collected.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;

namespace Prism.Events
{
    public abstract class EventBase
    {
        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        internal SynchronizationContext UIContext { get; set; }

        public void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions)
                _subscriptions.RemoveAll(s => s.Token == token);
        }

        internal SubscriptionToken AddSubscription(Delegate action, Delegate filter, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            if (threadOption == ThreadOption.UIThread && UIContext == null)
                throw new InvalidOperationException("ThreadOption.UIThread needs the EventAggregator to be created on the UI thread.");
            var subscription = new Subscription
            {
                Token = new SubscriptionToken(),
                Action = new DelegateReference(action, keepSubscriberReferenceAlive),
                Filter = filter == null ? null : new DelegateReference(filter, keepSubscriberReferenceAlive),
                ThreadOption = threadOption
            };
            lock (_subscriptions)
                _subscriptions.Add(subscription);
            return subscription.Token;
        }

        internal void RemoveSubscription(Delegate action)
        {
            // Removes every subscription holding that delegate; the library removes only the first
            // match.
            lock (_subscriptions)
                _subscriptions.RemoveAll(s => s.Action.Matches(action));
        }

        /// <summary>Runs every live subscriber whose filter accepts the payload, each on its thread option; drops collected ones.</summary>
        internal void PublishInternal(object[] arguments)
        {
            var targets = new List<KeyValuePair<Subscription, Delegate>>();
            lock (_subscriptions)
            {
                for (int i = _subscriptions.Count - 1; i >= 0; i--)
                {
                    var action = _subscriptions[i].Action.Target;
                    if (action == null || (_subscriptions[i].Filter != null && _subscriptions[i].Filter.Target == null))
                        _subscriptions.RemoveAt(i);
                    else
                        targets.Insert(0, new KeyValuePair<Subscription, Delegate>(_subscriptions[i], action));
                }
            }
            foreach (var target in targets)
            {
                var subscription = target.Key;
                var action = target.Value;
                Action run = () =>
                {
                    var filter = subscription.Filter?.Target;
                    if (filter != null && !(bool)filter.DynamicInvoke(arguments.Length == 0 ? new object[] { null } : arguments))
                        return;
                    Invoke(action, arguments);
                };
                switch (subscription.ThreadOption)
                {
                    case ThreadOption.UIThread:
                        UIContext.Post(_ => run(), null);
                        break;
                    case ThreadOption.BackgroundThread:
                        Task.Run(run);
                        break;
                    default:
                        run();
                        break;
                }
            }
        }

        private static void Invoke(Delegate action, object[] arguments)
        {
            try
            {
                action.DynamicInvoke(arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        private sealed class Subscription
        {
            public SubscriptionToken Token;
            public DelegateReference Action;
            public DelegateReference Filter;
            public ThreadOption ThreadOption;
        }

        /// <summary>A delegate held strongly, or by a weak reference to its target object.</summary>
        private sealed class DelegateReference
        {
            private readonly Delegate _strong;
            private readonly WeakReference _weakTarget;
            private readonly MethodInfo _method;
            private readonly Type _delegateType;

            public DelegateReference(Delegate value, bool keepAlive)
            {
                if (keepAlive || value.Target == null)
                {
                    _strong = value;
                }
                else
                {
                    _weakTarget = new WeakReference(value.Target);
                    _method = value.Method;
                    _delegateType = value.GetType();
                }
            }

            public Delegate Target
            {
                get
                {
                    if (_strong != null)
                        return _strong;
                    var target = _weakTarget.Target;
                    return target == null ? null : _method.CreateDelegate(_delegateType, target);
                }
            }

            public bool Matches(Delegate other)
            {
                if (other == null)
                    return false;
                if (_strong != null)
                    return _strong.Equals(other);
                return _method.Equals(other.Method) && ReferenceEquals(_weakTarget.Target, other.Target);
            }
        }
    }
}
