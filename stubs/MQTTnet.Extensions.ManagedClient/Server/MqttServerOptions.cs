// Stand-in for MQTTnet 3/4 (MQTTnet.Server options): the broker's options and their builder,
// turned into MQTTnet.Server 5 options when the broker is created.
extern alias MQTTnet5;

using V5Server = MQTTnet5::MQTTnet.Server;

namespace MQTTnet.Server
{
    public class MqttServerOptions
    {
        internal bool DefaultEndpointEnabled { get; set; }

        internal int DefaultEndpointPort { get; set; } = 1883;

        internal V5Server.MqttServerOptions ToV5()
        {
            var builder = new V5Server.MqttServerOptionsBuilder();
            if (DefaultEndpointEnabled)
            {
                builder.WithDefaultEndpoint();
            }
            builder.WithDefaultEndpointPort(DefaultEndpointPort);
            return builder.Build();
        }
    }

    public class MqttServerOptionsBuilder
    {
        private readonly MqttServerOptions _options = new MqttServerOptions();

        public MqttServerOptionsBuilder WithDefaultEndpoint()
        {
            _options.DefaultEndpointEnabled = true;
            return this;
        }

        public MqttServerOptionsBuilder WithDefaultEndpointPort(int value)
        {
            _options.DefaultEndpointPort = value;
            return this;
        }

        public MqttServerOptions Build()
        {
            return new MqttServerOptions
            {
                DefaultEndpointEnabled = _options.DefaultEndpointEnabled,
                DefaultEndpointPort = _options.DefaultEndpointPort
            };
        }
    }
}
