// Stand-in for MQTTnet 3/4 (MQTTnet.Extensions.ManagedClient.IManagedMqttClient): a client that
// keeps itself connected, keeps its subscriptions and sends queued messages once connected.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MQTTnet.Client;
using MQTTnet.Packets;

namespace MQTTnet.Extensions.ManagedClient
{
    /// <summary>
    /// Has fewer members than MQTTnet's interface: there is no PendingApplicationMessagesCount,
    /// InternalClient or Dispose.
    /// </summary>
    public interface IManagedMqttClient
    {
        bool IsStarted { get; }

        bool IsConnected { get; }

        event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;

        event Func<ConnectingFailedEventArgs, Task> ConnectingFailedAsync;

        event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;

        event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;

        event Func<ManagedProcessFailedEventArgs, Task> SynchronizingSubscriptionsFailedAsync;

        Task StartAsync(ManagedMqttClientOptions options);

        Task StopAsync();

        Task SubscribeAsync(ICollection<MqttTopicFilter> topicFilters);

        Task UnsubscribeAsync(ICollection<string> topics);

        Task UnsubscribeAsync(params string[] topics);

        Task EnqueueAsync(MqttApplicationMessage applicationMessage);
    }
}
