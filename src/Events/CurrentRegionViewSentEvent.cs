using Prism.Events;

namespace solbeto.Events
{
    /// <summary>
    /// The payload is a plain string handed on to subscribers.
    /// </summary>
    public class CurrentRegionViewSentEvent : PubSubEvent<string> { }
}
