using Prism.Events;
using solbeto.Model;

namespace solbeto.Events
{
    /// <summary>
    /// Each publish hands every subscriber one MQTTTRequest of PauseSaleMQTT.
    /// </summary>
    public class MQTTUpdateSubTableRequestEvent : PubSubEvent<MQTTTRequest<PauseSaleMQTT>> { }
}
