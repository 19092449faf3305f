// Stand-in for MQTTnet 3/4 (MQTTnet.Protocol, MQTTnet.Formatter, MQTTnet.Packets): the enums and the
// topic filter the program names. The numeric values are those of MQTT and of MQTTnet 5, which
// these are converted to.

namespace MQTTnet.Protocol
{
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2
    }

    public enum MqttConnectReasonCode
    {
        Success = 0,
        ClientIdentifierNotValid = 133,
        BadUserNameOrPassword = 134
    }
}

namespace MQTTnet.Formatter
{
    public enum MqttProtocolVersion
    {
        V311 = 4
    }
}

namespace MQTTnet.Packets
{
    using MQTTnet.Protocol;

    public class MqttTopicFilter
    {
        public string Topic { get; set; }

        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }
}
