// Stand-in for MQTTnet 3/4 (MQTTnet.Client options): client options, TCP/TLS options, credentials
// and the options builder, turned into MQTTnet 5 client options when the managed client connects.
extern alias MQTTnet5;

using System;
using MQTTnet.Formatter;
using V5 = MQTTnet5::MQTTnet;

namespace MQTTnet.Client
{
    public class MqttClientCredentials
    {
        public MqttClientCredentials(string userName, byte[] password)
        {
            UserName = userName;
            Password = password;
        }

        internal string UserName { get; }

        internal byte[] Password { get; }
    }

    public class MqttClientTlsOptions
    {
        public bool UseTls { get; set; }

        public bool IgnoreCertificateChainErrors { get; set; }

        public bool IgnoreCertificateRevocationErrors { get; set; }

        public bool AllowUntrustedCertificates { get; set; }
    }

    public class MqttClientTcpOptions
    {
        public string Server { get; set; }

        public int? Port { get; set; }

        public MqttClientTlsOptions TlsOptions { get; set; } = new MqttClientTlsOptions();
    }

    public class MqttClientOptions
    {
        public string ClientId { get; set; } = Guid.NewGuid().ToString("N");

        public MqttProtocolVersion ProtocolVersion { get; set; } = MqttProtocolVersion.V311;

        public MqttClientTcpOptions ChannelOptions { get; set; }

        public MqttClientCredentials Credentials { get; set; }

        public bool CleanSession { get; set; } = true;

        public TimeSpan KeepAlivePeriod { get; set; } = TimeSpan.FromSeconds(15);

        // Set by MqttClientOptionsBuilder.WithWebSocketServer: the server is reached over a WebSocket.
        internal string WebSocketUri { get; set; }

        // Set by MqttClientOptionsBuilder.WithTls for a WebSocket server.
        internal MqttClientTlsOptions WebSocketTlsOptions { get; set; } = new MqttClientTlsOptions();

        internal V5.MqttClientOptions ToV5()
        {
            var builder = new V5.MqttClientOptionsBuilder()
                .WithClientId(ClientId)
                .WithProtocolVersion((MQTTnet5::MQTTnet.Formatter.MqttProtocolVersion)(int)ProtocolVersion)
                .WithCleanSession(CleanSession)
                .WithKeepAlivePeriod(KeepAlivePeriod);

            if (Credentials != null)
            {
                builder.WithCredentials(Credentials.UserName, Credentials.Password);
            }

            MqttClientTlsOptions tls;
            if (WebSocketUri != null)
            {
                tls = WebSocketTlsOptions;
                var uri = WebSocketUri;
                if (!uri.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) && !uri.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
                {
                    uri = (tls.UseTls ? "wss://" : "ws://") + uri;
                }
                builder.WithWebSocketServer(o => o.WithUri(uri));
            }
            else
            {
                if (ChannelOptions == null)
                {
                    throw new InvalidOperationException("No server is set in the MQTT client options.");
                }
                tls = ChannelOptions.TlsOptions ?? new MqttClientTlsOptions();
                builder.WithTcpServer(ChannelOptions.Server, ChannelOptions.Port);
            }

            builder.WithTlsOptions(o => o
                .UseTls(tls.UseTls)
                .WithIgnoreCertificateChainErrors(tls.IgnoreCertificateChainErrors)
                .WithIgnoreCertificateRevocationErrors(tls.IgnoreCertificateRevocationErrors)
                .WithAllowUntrustedCertificates(tls.AllowUntrustedCertificates));

            return builder.Build();
        }
    }

    public class MqttClientOptionsBuilder
    {
        private readonly MqttClientOptions _options = new MqttClientOptions();
        private bool _useTls;

        public MqttClientOptionsBuilder WithClientId(string value)
        {
            _options.ClientId = value;
            return this;
        }

        public MqttClientOptionsBuilder WithProtocolVersion(MqttProtocolVersion value)
        {
            _options.ProtocolVersion = value;
            return this;
        }

        public MqttClientOptionsBuilder WithWebSocketServer(string uri)
        {
            _options.WebSocketUri = uri;
            _options.ChannelOptions = null;
            return this;
        }

        /// <summary>
        /// The port is required here, while MQTTnet takes an optional port and uses the protocol's
        /// default port when it is null.
        /// </summary>
        public MqttClientOptionsBuilder WithTcpServer(string server, int port)
        {
            _options.ChannelOptions = new MqttClientTcpOptions { Server = server, Port = port };
            _options.WebSocketUri = null;
            return this;
        }

        /// <summary>
        /// Only the credentials-object form is here; MQTTnet also takes a user name with a
        /// password.
        /// </summary>
        public MqttClientOptionsBuilder WithCredentials(MqttClientCredentials credentials)
        {
            _options.Credentials = credentials;
            return this;
        }

        public MqttClientOptionsBuilder WithCleanSession(bool value)
        {
            _options.CleanSession = value;
            return this;
        }

        public MqttClientOptionsBuilder WithKeepAlivePeriod(TimeSpan value)
        {
            _options.KeepAlivePeriod = value;
            return this;
        }

        /// <summary>
        /// Only the plain form is here; MQTTnet also has overloads that take TLS parameters.
        /// </summary>
        public MqttClientOptionsBuilder WithTls()
        {
            _useTls = true;
            return this;
        }

        public MqttClientOptions Build()
        {
            var tls = new MqttClientTlsOptions { UseTls = _useTls };
            var options = new MqttClientOptions
            {
                ClientId = _options.ClientId,
                ProtocolVersion = _options.ProtocolVersion,
                Credentials = _options.Credentials,
                CleanSession = _options.CleanSession,
                KeepAlivePeriod = _options.KeepAlivePeriod,
                WebSocketUri = _options.WebSocketUri,
                WebSocketTlsOptions = tls
            };
            if (_options.ChannelOptions != null)
            {
                options.ChannelOptions = new MqttClientTcpOptions
                {
                    Server = _options.ChannelOptions.Server,
                    Port = _options.ChannelOptions.Port,
                    TlsOptions = tls
                };
            }
            return options;
        }
    }
}
