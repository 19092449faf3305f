using Prism.Events;

namespace solbeto.Events
{
    /// <summary>
    /// No payload: a subscriber learns only that the event was published.
    /// </summary>
    public class ClearCacheSentEvent : PubSubEvent { }
}
