using Prism.Events;
using solbeto.Model;

namespace solbeto.Events
{
    /// <summary>
    /// Same payload as MQTTSummaryRealtimeResponseEvent, but subscribers are kept apart.
    /// </summary>
    public class MQTTSummaryByDeviceResponseEvent : PubSubEvent<InfoResponseMQTTList<PauseSaleForSummaryTopic>> { }
}
