// Stand-in for MQTTnet 3/4 (MQTTnet.MqttApplicationMessage and its builder): a message with a
// byte[] payload, converted to an MQTTnet 5 message when the managed client sends it.
extern alias MQTTnet5;

using System.Buffers;
using System.Text;
using MQTTnet.Protocol;
using V5 = MQTTnet5::MQTTnet;

namespace MQTTnet
{
    public class MqttApplicationMessage
    {
        public string Topic { get; set; }

        public byte[] Payload { get; set; }

        /// <summary>
        /// Internal in this stub, public in MQTTnet, so the program can set it only through the
        /// builder.
        /// </summary>
        internal MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }

        internal bool Retain { get; set; }

        internal V5.MqttApplicationMessage ToV5()
        {
            return new V5.MqttApplicationMessageBuilder()
                .WithTopic(Topic)
                .WithPayload(Payload ?? new byte[0])
                .WithQualityOfServiceLevel((MQTTnet5::MQTTnet.Protocol.MqttQualityOfServiceLevel)(int)QualityOfServiceLevel)
                .WithRetainFlag(Retain)
                .Build();
        }

        internal static MqttApplicationMessage FromV5(V5.MqttApplicationMessage message)
        {
            return new MqttApplicationMessage
            {
                Topic = message.Topic,
                Payload = message.Payload.ToArray(),
                QualityOfServiceLevel = (MqttQualityOfServiceLevel)(int)message.QualityOfServiceLevel,
                Retain = message.Retain
            };
        }
    }

    public class MqttApplicationMessageBuilder
    {
        private readonly MqttApplicationMessage _message = new MqttApplicationMessage();

        public MqttApplicationMessageBuilder WithTopic(string topic)
        {
            _message.Topic = topic;
            return this;
        }

        public MqttApplicationMessageBuilder WithPayload(string payload)
        {
            _message.Payload = payload == null ? new byte[0] : Encoding.UTF8.GetBytes(payload);
            return this;
        }

        public MqttApplicationMessageBuilder WithQualityOfServiceLevel(MqttQualityOfServiceLevel qualityOfServiceLevel)
        {
            _message.QualityOfServiceLevel = qualityOfServiceLevel;
            return this;
        }

        public MqttApplicationMessageBuilder WithRetainFlag(bool value)
        {
            _message.Retain = value;
            return this;
        }

        public MqttApplicationMessage Build()
        {
            return new MqttApplicationMessage
            {
                Topic = _message.Topic,
                Payload = _message.Payload,
                QualityOfServiceLevel = _message.QualityOfServiceLevel,
                Retain = _message.Retain
            };
        }
    }
}
