// Stand-in for MQTTnet 3/4 (MQTTnet.Extensions.ManagedClient): the managed client's options and
// the arguments of its failure events.
using System;
using MQTTnet.Client;

namespace MQTTnet.Extensions.ManagedClient
{
    public class ManagedMqttClientOptions
    {
        public MqttClientOptions ClientOptions { get; set; }
    }

    public class ConnectingFailedEventArgs : EventArgs
    {
        public ConnectingFailedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class ManagedProcessFailedEventArgs : EventArgs
    {
        public ManagedProcessFailedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
