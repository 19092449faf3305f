/*
 * Prism pub-sub event that delivers a string payload to its subscribers.
 */
using Prism.Events;

namespace solbeto.Events
{
    public class MQTTQueueDisplaySpeakRequestEvent : PubSubEvent<string> { }
}
