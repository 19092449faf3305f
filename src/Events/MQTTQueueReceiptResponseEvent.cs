using Prism.Events;

namespace solbeto.Events
{
    /// <summary>
    /// Its own event type, so other int events never reach its subscribers.
    /// </summary>
    public class MQTTQueueReceiptResponseEvent : PubSubEvent<int> { }
}
