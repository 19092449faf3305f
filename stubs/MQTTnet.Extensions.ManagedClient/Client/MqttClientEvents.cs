// Stand-in for MQTTnet 3/4 (MQTTnet.Client event arguments): connected, disconnected and
// message-received arguments, filled from the MQTTnet 5 client's events.
using System;

namespace MQTTnet.Client
{
    /// <summary>
    /// Holds no ConnectResult here, unlike MQTTnet, whose connected arguments carry the connect
    /// result.
    /// </summary>
    public class MqttClientConnectedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Lacks ClientWasConnected and ConnectResult, which MQTTnet's disconnected arguments also
    /// hold.
    /// </summary>
    public class MqttClientDisconnectedEventArgs : EventArgs
    {
        public MqttClientDisconnectedEventArgs(MqttClientDisconnectReason reason, string reasonString, Exception exception)
        {
            Reason = reason;
            ReasonString = reasonString;
            Exception = exception;
        }

        public MqttClientDisconnectReason Reason { get; }

        public string ReasonString { get; }

        public Exception Exception { get; }
    }

    /// <summary>
    /// Only the message is carried here; MQTTnet also gives ClientId and AutoAcknowledge.
    /// </summary>
    public class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        public MqttApplicationMessageReceivedEventArgs(MqttApplicationMessage applicationMessage)
        {
            ApplicationMessage = applicationMessage;
        }

        public MqttApplicationMessage ApplicationMessage { get; }
    }

    // The reasons the MQTTnet 5 client reports, under the same names and values.
    public enum MqttClientDisconnectReason
    {
        NormalDisconnection = 0,
        DisconnectWithWillMessage = 4,
        UnspecifiedError = 128,
        MalformedPacket = 129,
        ProtocolError = 130,
        ImplementationSpecificError = 131,
        NotAuthorized = 135,
        ServerBusy = 137,
        ServerShuttingDown = 139,
        BadAuthenticationMethod = 140,
        KeepAliveTimeout = 141,
        SessionTakenOver = 142,
        TopicFilterInvalid = 143,
        TopicNameInvalid = 144,
        ReceiveMaximumExceeded = 147,
        TopicAliasInvalid = 148,
        PacketTooLarge = 149,
        MessageRateTooHigh = 150,
        QuotaExceeded = 151,
        AdministrativeAction = 152,
        PayloadFormatInvalid = 153,
        RetainNotSupported = 154,
        QosNotSupported = 155,
        UseAnotherServer = 156,
        ServerMoved = 157,
        SharedSubscriptionsNotSupported = 158,
        ConnectionRateExceeded = 159,
        MaximumConnectTime = 160,
        SubscriptionIdentifiersNotSupported = 161,
        WildcardSubscriptionsNotSupported = 162
    }
}
