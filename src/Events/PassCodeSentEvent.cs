using Prism.Events;

namespace solbeto.Events
{
    /// <summary>
    /// Carries one string; other string events have their own subscribers.
    /// </summary>
    public class PassCodeSentEvent : PubSubEvent<string> { }
}
