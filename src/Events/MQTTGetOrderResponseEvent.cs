using Prism.Events;
using solbeto.Model;

namespace solbeto.Events
{
    /// <summary>
    /// Same payload type as Model.MQTTClientWithBodyRequestSentEvent, yet a separate event.
    /// </summary>
    public class MQTTGetOrderResponseEvent : PubSubEvent<InfoResponseMQTTList<PauseSaleMQTT>> { }
}
