using Prism.Events;

namespace solbeto.Events
{
    /// <summary>
    /// Event to notify that the application has been idle for a specified time
    /// </summary>
    public class ApplicationIdleEvent : PubSubEvent
    {
    }
}
