using Prism.Events;

namespace solbeto.Events
{
    /// <summary>
    /// Carries one bool; other bool events have their own subscribers.
    /// </summary>
    public class PrivateConnectSentEvent : PubSubEvent<bool> { }
}
