using Prism.Events;

namespace solbeto.Events
{
    /// <summary>
    /// Event to request scheduled unlock from lock screen
    /// </summary>
    public class ScheduledUnlockScreenRequestEvent : PubSubEvent
    {
    }
}
