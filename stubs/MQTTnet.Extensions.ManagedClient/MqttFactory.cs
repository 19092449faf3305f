// Stand-in for MQTTnet 3/4 (MQTTnet.MqttFactory): creates the managed client and the broker,
// both running on the served MQTTnet 5 / MQTTnet.Server 5.
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Server;

namespace MQTTnet
{
    public class MqttFactory
    {
        public IManagedMqttClient CreateManagedMqttClient()
        {
            return new ManagedMqttClient();
        }

        public MqttServer CreateMqttServer(MqttServerOptions options)
        {
            return new MqttServer(options);
        }
    }
}
