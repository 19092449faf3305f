using Prism.Events;

namespace solbeto.Events
{
    /// <summary>
    /// Event to request scheduled lock screen
    /// </summary>
    public class ScheduledLockScreenRequestEvent : PubSubEvent
    {
    }
}
