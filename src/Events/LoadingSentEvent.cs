using Prism.Events;

namespace solbeto.Events
{
    /// <summary>
    /// Carries a single bool per publish; subscribers get no sender.
    /// </summary>
    public class LoadingSentEvent : PubSubEvent<bool> { }
}
