/*
 * Prism pub-sub event that delivers an MQTTQueueDisplay payload to its subscribers.
 */
using Prism.Events;
using solbeto.Model;

namespace solbeto.Events
{
    public class MQTTQueueDisplayUpdateEvent : PubSubEvent<MQTTQueueDisplay> { }
}
