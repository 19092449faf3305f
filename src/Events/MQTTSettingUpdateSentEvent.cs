/*
 * Prism pub-sub event with no payload; publishing it notifies every subscriber.
 */
using Prism.Events;

namespace solbeto.Events
{
    public class MQTTSettingUpdateSentEvent : PubSubEvent
    {
    }
}
