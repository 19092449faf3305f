using Prism.Events;

namespace solbeto.Model
{
    /// <summary>
    /// Callers name it as Model.MQTTClientWithBodyRequestSentEvent, beside the other MQTT request
    /// events of src/Model/MQTTEvents.cs.
    /// </summary>
    public class MQTTClientWithBodyRequestSentEvent : PubSubEvent<InfoResponseMQTTList<PauseSaleMQTT>> { }
}
