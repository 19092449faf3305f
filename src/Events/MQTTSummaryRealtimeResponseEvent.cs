using Prism.Events;
using solbeto.Model;

namespace solbeto.Events
{
    /// <summary>
    /// Same payload as MQTTSummaryByDeviceResponseEvent, but subscribers are kept apart.
    /// </summary>
    public class MQTTSummaryRealtimeResponseEvent : PubSubEvent<InfoResponseMQTTList<PauseSaleForSummaryTopic>> { }
}
