// Stand-in for MQTTnet 3/4 (MQTTnet.Extensions.ManagedClient.ManagedMqttClient), built on the
// MQTTnet 5 IMqttClient: once started it connects, reconnects after a lost or failed connection,
// subscribes again to every topic it holds after each connect, and sends the queued messages
// while connected (a QoS 1/2 message that fails for lack of a connection is sent again later).
extern alias MQTTnet5;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using V5 = MQTTnet5::MQTTnet;

namespace MQTTnet.Extensions.ManagedClient
{
    internal sealed class ManagedMqttClient : IManagedMqttClient
    {
        /// <summary>
        /// This delay is fixed here, while MQTTnet reads it from the options' AutoReconnectDelay,
        /// whose default is also 5 seconds.
        /// </summary>
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Fixed here; MQTTnet reads ConnectionCheckInterval from the options, whose default is
        /// also 1 second.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(1);

        private readonly V5.IMqttClient _client;
        private readonly object _lock = new object();
        private readonly Dictionary<string, MqttTopicFilter> _subscriptions = new Dictionary<string, MqttTopicFilter>();
        private readonly Dictionary<string, MqttTopicFilter> _pendingSubscriptions = new Dictionary<string, MqttTopicFilter>();
        private readonly HashSet<string> _pendingUnsubscriptions = new HashSet<string>();
        private readonly LinkedList<MqttApplicationMessage> _queue = new LinkedList<MqttApplicationMessage>();
        private readonly SemaphoreSlim _queueSignal = new SemaphoreSlim(0);
        private readonly SemaphoreSlim _subscriptionsSignal = new SemaphoreSlim(0);

        private CancellationTokenSource _cts;
        private Task _maintainTask;
        private Task _publishTask;
        private V5.MqttClientOptions _clientOptions;

        public ManagedMqttClient()
        {
            _client = new V5.MqttClientFactory().CreateMqttClient();
            _client.ApplicationMessageReceivedAsync += e => AsyncEvent.InvokeAsync(ApplicationMessageReceivedAsync,
                new MqttApplicationMessageReceivedEventArgs(MqttApplicationMessage.FromV5(e.ApplicationMessage)));
            _client.DisconnectedAsync += e => AsyncEvent.InvokeAsync(DisconnectedAsync,
                new MqttClientDisconnectedEventArgs((MqttClientDisconnectReason)(int)e.Reason, e.ReasonString, e.Exception));
        }

        public event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;

        public event Func<ConnectingFailedEventArgs, Task> ConnectingFailedAsync;

        public event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;

        public event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;

        public event Func<ManagedProcessFailedEventArgs, Task> SynchronizingSubscriptionsFailedAsync;

        public bool IsStarted
        {
            get { lock (_lock) { return _cts != null; } }
        }

        public bool IsConnected => _client.IsConnected;

        public Task StartAsync(ManagedMqttClientOptions options)
        {
            if (options?.ClientOptions == null)
            {
                throw new ArgumentException("The client options are not set.", nameof(options));
            }

            var clientOptions = options.ClientOptions.ToV5();
            lock (_lock)
            {
                if (_cts != null)
                {
                    throw new InvalidOperationException("The managed client is already started.");
                }
                _clientOptions = clientOptions;
                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                _maintainTask = Task.Run(() => MaintainConnectionAsync(token));
                _publishTask = Task.Run(() => PublishQueuedMessagesAsync(token));
            }
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            CancellationTokenSource cts;
            Task maintainTask;
            Task publishTask;
            lock (_lock)
            {
                cts = _cts;
                maintainTask = _maintainTask;
                publishTask = _publishTask;
                _cts = null;
            }
            if (cts == null)
            {
                return;
            }

            cts.Cancel();
            try
            {
                await Task.WhenAll(maintainTask, publishTask).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }

            if (_client.IsConnected)
            {
                await _client.DisconnectAsync(new V5.MqttClientDisconnectOptionsBuilder().Build(), CancellationToken.None).ConfigureAwait(false);
            }

            lock (_lock)
            {
                _queue.Clear();
                _subscriptions.Clear();
                _pendingSubscriptions.Clear();
                _pendingUnsubscriptions.Clear();
            }
            cts.Dispose();
        }

        public Task SubscribeAsync(ICollection<MqttTopicFilter> topicFilters)
        {
            if (topicFilters == null)
            {
                throw new ArgumentNullException(nameof(topicFilters));
            }
            lock (_lock)
            {
                foreach (var topicFilter in topicFilters)
                {
                    _subscriptions[topicFilter.Topic] = topicFilter;
                    _pendingSubscriptions[topicFilter.Topic] = topicFilter;
                    _pendingUnsubscriptions.Remove(topicFilter.Topic);
                }
            }
            _subscriptionsSignal.Release();
            return Task.CompletedTask;
        }

        public Task UnsubscribeAsync(ICollection<string> topics)
        {
            if (topics == null)
            {
                throw new ArgumentNullException(nameof(topics));
            }
            lock (_lock)
            {
                foreach (var topic in topics)
                {
                    _subscriptions.Remove(topic);
                    _pendingSubscriptions.Remove(topic);
                    _pendingUnsubscriptions.Add(topic);
                }
            }
            _subscriptionsSignal.Release();
            return Task.CompletedTask;
        }

        public Task UnsubscribeAsync(params string[] topics)
        {
            return UnsubscribeAsync((ICollection<string>)topics);
        }

        public Task EnqueueAsync(MqttApplicationMessage applicationMessage)
        {
            if (applicationMessage == null)
            {
                throw new ArgumentNullException(nameof(applicationMessage));
            }
            lock (_lock)
            {
                // The queue has no limit here, while MQTTnet caps it at the options'
                // MaxPendingMessages and handles overflow by its PendingMessagesOverflowStrategy.
                _queue.AddLast(applicationMessage);
            }
            _queueSignal.Release();
            return Task.CompletedTask;
        }

        private async Task MaintainConnectionAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (!_client.IsConnected)
                    {
                        try
                        {
                            var result = await _client.ConnectAsync(_clientOptions, token).ConfigureAwait(false);
                            if (result.ResultCode != V5.MqttClientConnectResultCode.Success)
                            {
                                throw new MQTTnet5::MQTTnet.Adapter.MqttConnectingFailedException(
                                    $"Connecting with MQTT server failed ({result.ResultCode}).", null);
                            }
                        }
                        catch (Exception ex) when (!token.IsCancellationRequested)
                        {
                            await RaiseAsync(ConnectingFailedAsync, new ConnectingFailedEventArgs(ex)).ConfigureAwait(false);
                            await Task.Delay(ReconnectDelay, token).ConfigureAwait(false);
                            continue;
                        }

                        // After each connect every held subscription is sent again.
                        lock (_lock)
                        {
                            foreach (var subscription in _subscriptions)
                            {
                                _pendingSubscriptions[subscription.Key] = subscription.Value;
                            }
                        }
                        await RaiseAsync(ConnectedAsync, new MqttClientConnectedEventArgs()).ConfigureAwait(false);
                    }

                    await SynchronizeSubscriptionsAsync(token).ConfigureAwait(false);
                    await _subscriptionsSignal.WaitAsync(CheckInterval, token).ConfigureAwait(false);
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        private async Task SynchronizeSubscriptionsAsync(CancellationToken token)
        {
            List<MqttTopicFilter> subscriptions;
            List<string> unsubscriptions;
            lock (_lock)
            {
                subscriptions = _pendingSubscriptions.Values.ToList();
                unsubscriptions = _pendingUnsubscriptions.ToList();
                _pendingSubscriptions.Clear();
                _pendingUnsubscriptions.Clear();
            }
            if (subscriptions.Count == 0 && unsubscriptions.Count == 0)
            {
                return;
            }

            try
            {
                if (unsubscriptions.Count > 0)
                {
                    var builder = new V5.MqttClientUnsubscribeOptionsBuilder();
                    foreach (var topic in unsubscriptions)
                    {
                        builder.WithTopicFilter(topic);
                    }
                    await _client.UnsubscribeAsync(builder.Build(), token).ConfigureAwait(false);
                    unsubscriptions.Clear();
                }
                if (subscriptions.Count > 0)
                {
                    var builder = new V5.MqttClientSubscribeOptionsBuilder();
                    foreach (var topicFilter in subscriptions)
                    {
                        builder.WithTopicFilter(new MQTTnet5::MQTTnet.Packets.MqttTopicFilter
                        {
                            Topic = topicFilter.Topic,
                            QualityOfServiceLevel = (MQTTnet5::MQTTnet.Protocol.MqttQualityOfServiceLevel)(int)topicFilter.QualityOfServiceLevel
                        });
                    }
                    await _client.SubscribeAsync(builder.Build(), token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                if (!_client.IsConnected)
                {
                    // Kept for the next connection.
                    lock (_lock)
                    {
                        foreach (var topic in unsubscriptions)
                        {
                            if (!_subscriptions.ContainsKey(topic))
                            {
                                _pendingUnsubscriptions.Add(topic);
                            }
                        }
                    }
                }
                await RaiseAsync(SynchronizingSubscriptionsFailedAsync, new ManagedProcessFailedEventArgs(ex)).ConfigureAwait(false);
            }
        }

        private async Task PublishQueuedMessagesAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    MqttApplicationMessage message = null;
                    lock (_lock)
                    {
                        if (_queue.Count > 0)
                        {
                            message = _queue.First.Value;
                        }
                    }
                    if (message == null || !_client.IsConnected)
                    {
                        await _queueSignal.WaitAsync(CheckInterval, token).ConfigureAwait(false);
                        continue;
                    }

                    try
                    {
                        await _client.PublishAsync(message.ToV5(), token).ConfigureAwait(false);
                        lock (_lock)
                        {
                            _queue.Remove(message);
                        }
                    }
                    catch (MQTTnet5::MQTTnet.Exceptions.MqttCommunicationException) when (!token.IsCancellationRequested)
                    {
                        // A QoS 0 message is tried once; others wait for the next connection.
                        if (message.QualityOfServiceLevel == MqttQualityOfServiceLevel.AtMostOnce)
                        {
                            lock (_lock)
                            {
                                _queue.Remove(message);
                            }
                        }
                        else
                        {
                            await Task.Delay(CheckInterval, token).ConfigureAwait(false);
                        }
                    }
                    catch (Exception) when (!token.IsCancellationRequested)
                    {
                        // A message the client refuses (for instance an invalid topic) is dropped.
                        lock (_lock)
                        {
                            _queue.Remove(message);
                        }
                    }
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    break;
                }
            }
        }

        private static async Task RaiseAsync<TArgs>(Func<TArgs, Task> handlers, TArgs args)
        {
            try
            {
                await AsyncEvent.InvokeAsync(handlers, args).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A failing handler does not stop the client.
            }
        }
    }
}
