// Stand-in for Prism (Prism.Core): Prism.Events.ThreadOption and SubscriptionToken.
namespace Prism.Events
{
    /// <summary>Where a subscriber runs when its event is published.</summary>
    public enum ThreadOption
    {
        /// <summary>On the publisher's thread, before Publish returns.</summary>
        PublisherThread,
        /// <summary>Posted to the UI thread (the synchronization context the EventAggregator was created on).</summary>
        UIThread,
        /// <summary>On a thread-pool thread.</summary>
        BackgroundThread
    }

    /// <summary>Identifies one subscription, for Unsubscribe.</summary>
    public sealed class SubscriptionToken
    {
        internal SubscriptionToken()
        {
        }
    }
}
