/*
 * Prism pub-sub event that delivers a QueueDisplayData payload to its subscribers.
 */
using Prism.Events;
using solbeto.Model;

namespace solbeto.Events
{
    public class MQTTQueueDisplayAllQueuesUpdateEvent : PubSubEvent<QueueDisplayData> { }
}
