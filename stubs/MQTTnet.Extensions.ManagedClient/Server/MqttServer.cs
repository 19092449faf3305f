// Stand-in for MQTTnet 3/4 (MQTTnet.Server.MqttServer): the broker, running on the MQTTnet.Server 5
// broker; its connection check, start/stop and client events are handed on to the program's handlers.
extern alias MQTTnet5;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MQTTnet.Protocol;
using V5Server = MQTTnet5::MQTTnet.Server;

namespace MQTTnet.Server
{
    public class MqttServer
    {
        private readonly V5Server.MqttServer _server;

        internal MqttServer(MqttServerOptions options)
        {
            _server = new V5Server.MqttServerFactory().CreateMqttServer(options.ToV5());
            _server.ValidatingConnectionAsync += async e =>
            {
                var args = new ValidatingConnectionEventArgs(e.ClientId, e.UserName, e.Password);
                await AsyncEvent.InvokeAsync(ValidatingConnectionAsync, args).ConfigureAwait(false);
                e.ReasonCode = (MQTTnet5::MQTTnet.Protocol.MqttConnectReasonCode)(int)args.ReasonCode;
            };
            _server.StartedAsync += e => AsyncEvent.InvokeAsync(StartedAsync, e);
            _server.StoppedAsync += e => AsyncEvent.InvokeAsync(StoppedAsync, e);
            _server.ClientConnectedAsync += e => AsyncEvent.InvokeAsync(ClientConnectedAsync, new ClientConnectedEventArgs());
            _server.ClientDisconnectedAsync += e => AsyncEvent.InvokeAsync(ClientDisconnectedAsync, new ClientDisconnectedEventArgs(e.ClientId));
        }

        public event Func<ValidatingConnectionEventArgs, Task> ValidatingConnectionAsync;

        public event Func<EventArgs, Task> StartedAsync;

        public event Func<EventArgs, Task> StoppedAsync;

        public event Func<ClientConnectedEventArgs, Task> ClientConnectedAsync;

        public event Func<ClientDisconnectedEventArgs, Task> ClientDisconnectedAsync;

        public bool IsStarted => _server.IsStarted;

        public Task StartAsync()
        {
            return _server.StartAsync();
        }

        public Task StopAsync()
        {
            return _server.StopAsync(new V5Server.MqttServerStopOptions());
        }

        public async Task<IList<MqttClientStatus>> GetClientsAsync()
        {
            var clients = await _server.GetClientsAsync().ConfigureAwait(false);
            return clients.Select(c => new MqttClientStatus(c.Id)).ToList();
        }
    }

    public class ValidatingConnectionEventArgs : EventArgs
    {
        internal ValidatingConnectionEventArgs(string clientId, string userName, string password)
        {
            ClientId = clientId;
            UserName = userName;
            Password = password;
        }

        public string ClientId { get; }

        public string UserName { get; }

        public string Password { get; }

        public MqttConnectReasonCode ReasonCode { get; set; } = MqttConnectReasonCode.Success;
    }

    /// <summary>
    /// Empty in this stub; MQTTnet's ClientConnectedEventArgs carries ClientId, UserName and
    /// Endpoint.
    /// </summary>
    public class ClientConnectedEventArgs : EventArgs
    {
    }

    public class ClientDisconnectedEventArgs : EventArgs
    {
        internal ClientDisconnectedEventArgs(string clientId)
        {
            ClientId = clientId;
        }

        public string ClientId { get; }
    }

    /// <summary>
    /// Only Id in this stub; MQTTnet's MqttClientStatus also gives endpoint, session and traffic
    /// data.
    /// </summary>
    public class MqttClientStatus
    {
        internal MqttClientStatus(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }
}
