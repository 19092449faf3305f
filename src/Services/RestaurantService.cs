/*
 * Runs an MQTT broker on port 1883 and a managed MQTT client, and turns the client's incoming
 * messages into Prism event-aggregator events that other parts of the application handle. The
 * client connects to a given broker address and subscribes to a topic set chosen by the parent or
 * child mode flags. The received-message handler then routes each message by topic substring:
 * parent mode takes requests from ordering devices, kitchen displays, queue displays and an older
 * topic scheme, and child mode takes responses. Utility.Instance.MQTTClientDict maps each platform
 * to its client ids and a "version, first-seen" string; restaurant and kitchen requests fill it,
 * broker disconnects prune it, and package-limit checks read it. The broker must be started with a
 * package before those checks can block anyone, and the client's connected handler makes the
 * subscriptions. Outgoing messages go through PublishMessage, and traffic and errors are written
 * to daily rolling log files.
 */
using MQTTnet;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Newtonsoft.Json;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Prism.Events;
using Prism.Regions;
using Sentry;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using MQTTnet.Client;
using MQTTnet.Formatter;
using System.Text;
using System.Threading.Tasks;
using Serilog.Exceptions;
using Serilog.Exceptions.Core;

namespace solbeto.Services
{
    /// <summary>
    /// Owns one broker and one managed client for its lifetime. Event handlers are attached in the
    /// start methods and detached in the stop methods, and the start methods attach them only while
    /// the broker or client is not yet started, so repeated start calls do not stack handlers.
    /// </summary>
    public class RestaurantService : IRestaurantService
    {
        #region Variables

        /// <summary>
        /// Results of every handled message leave this class through events published here; this
        /// class does no order or table work itself.
        /// </summary>
        private readonly IEventAggregator _ea;
        /// <summary>
        /// Used only to test whether the ShopTabsView is currently in "ContentRegion". That test
        /// gates restaurant requests and picks between the shop and dashboard variants of the
        /// kitchen events.
        /// </summary>
        private readonly IRegionManager _regionManager;
        /// <summary>
        /// Broker built in the constructor. Its connection validation and client-list events are
        /// wired on start, and CheckUpgradePackageAsync asks it for the clients that are connected
        /// right now.
        /// </summary>
        private readonly MqttServer _mqttPrivateServer;
        /// <summary>
        /// Managed client: outgoing messages are queued through EnqueueAsync, and IsStarted (the
        /// managed loop is running) is tracked separately from IsConnected (a live broker session
        /// exists).
        /// </summary>
        private readonly IManagedMqttClient _mqttPrivateClient;
        private readonly MqttFactory _mqttFactory;
        /// <summary>
        /// Ignores nulls and unknown JSON members, so payloads from devices that send fewer or
        /// extra fields still deserialize into the shared models.
        /// </summary>
        private JsonSerializerSettings serializerSettings;
        /// <summary>
        /// Traffic log. It stays null unless the restEnableMQTTLog setting was on when the logger
        /// was built, and every LogMQTT method checks for null before writing.
        /// </summary>
        private Serilog.Core.Logger _logMQTT;
        /// <summary>
        /// Error log, created on every construction. Most catch blocks in this class write to it,
        /// and so do the connection-state handlers.
        /// </summary>
        private Serilog.Core.Logger _logError;
        private string currentIPAddress;

        /// <summary>
        /// current package
        /// </summary>
        private PackageData _package;

        /// <summary>
        /// Guards the player cache below, because message handlers may run on different threads and
        /// Dictionary is not thread-safe for concurrent writes.
        /// </summary>
        private readonly object _clientOrderSoundLock = new object();

        /// <summary>
        /// One loaded SoundPlayer per embedded sound resource name. Each player is created on first
        /// use and kept, so the resource stream is read only once.
        /// </summary>
        private readonly Dictionary<string, System.Media.SoundPlayer> _clientOrderSoundPlayers =
            new Dictionary<string, System.Media.SoundPlayer>();

        #endregion End Variables

        #region Constructor

        /// <summary>
        /// Builds the broker and client but starts neither; callers must use StartMQTTPrivateServer
        /// and StartMQTTPrivateClient. Logger setup reads printer configuration from
        /// Utility.Instance, so that must be ready before construction.
        /// </summary>
        public RestaurantService(
            // Event Aggregator
            IEventAggregator ea,
            IRegionManager regionManager)
        {
            _ea = ea;
            _regionManager = regionManager;
            // A single factory creates both the broker and the managed client.
            _mqttFactory = new MqttFactory();
            // The broker listens on the default TCP endpoint at port 1883, the same port the
            // client connects to in StartMQTTPrivateClient.
            _mqttPrivateServer = _mqttFactory.CreateMqttServer(new MqttServerOptionsBuilder()
                                                           .WithDefaultEndpoint()
                                                           .WithDefaultEndpointPort(1883)
                                                           .Build());

            // The managed client is created without options; options are supplied each time
            // StartAsync is called.
            _mqttPrivateClient = _mqttFactory.CreateManagedMqttClient();
            // These settings are reused for every JsonConvert call in this class.
            serializerSettings = new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };

            // The loggers are built last, after all MQTT objects exist.
            initLogger();
        }

        /// <summary>
        /// Creates the traffic logger only when the configuration enables it, then always creates
        /// the error logger. Both write into the same folder and keep the same number of daily
        /// files.
        /// </summary>
        private void initLogger()
        {
            // Both log files go into a Logs folder under the local application data directory of
            // the current user.
            string strPaths = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX\\Logs";
            // With daily rolling, a limit of 7 files keeps about a week of logs; older files are
            // deleted by Serilog.
            int maxFilesCount = 7;

            // The flag is read once at construction, so changing it later has no effect until a
            // new instance is made.
            if (Utility.Instance.GetPrinterTechnicalConfiguration().restEnableMQTTLog)
            {
                // Plain text lines with millisecond timestamps. The size cap is (1024*1024)*1024 =
                // 1,073,741,824 bytes, or 1 GB per file. shared:true lets more than one process
                // append to the same file.
                _logMQTT = new Serilog.LoggerConfiguration()
                    .WriteTo.File(System.IO.Path.Combine(strPaths, "mqtt.txt"),
                         Serilog.Events.LogEventLevel.Verbose,
                         "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Message:lj}{NewLine}{Exception}",
                         null,
                         // 2147483648 = 2 GB,  1073741824 = 1 GB , 1048576 = 1 MB
                         fileSizeLimitBytes: (1024 * 1024) * 1024,
                         shared: true,
                         rollingInterval: RollingInterval.Day,
                         retainedFileCountLimit: maxFilesCount
                     ).CreateLogger();
            }

            // JSON-formatted error entries, with exception details destructured into properties.
            // "\n\n" is the closing delimiter, so entries are separated by a blank line, and true
            // renders the message text into each entry.
            _logError = new LoggerConfiguration().Enrich.WithExceptionDetails(new DestructuringOptionsBuilder()
                                                                            .WithDefaultDestructurers())
                                                 .WriteTo.File(new Serilog.Formatting.Json.JsonFormatter("\n\n", true),
                                                               System.IO.Path.Combine(strPaths, "error.txt"),
                                                               Serilog.Events.LogEventLevel.Verbose,
                                                               // 2147483648 = 2 GB,  1073741824 = 1 GB , 1048576 = 1 MB
                                                               fileSizeLimitBytes: (1024 * 1024) * 1024,
                                                               shared: true,
                                                               rollingInterval: RollingInterval.Day,
                                                               retainedFileCountLimit: maxFilesCount
                                                           ).CreateLogger();
        }

        #endregion End Constructor

        #region General

        /// <summary>
        /// Stores the package, then starts the broker if it is not running. The package is stored
        /// even when the broker is already up, so a later call can replace the limits used by
        /// CheckUpgradePackageAsync without a restart.
        /// </summary>
        public async Task StartMQTTPrivateServer(PackageData package)
        {
            try
            {
                // A null package makes CheckUpgradePackageAsync return not-blocked for every
                // device.
                _package = package;
                // Handlers are attached only on the not-started path, so calling this twice does
                // not register them twice.
                if (_mqttPrivateServer != null && !_mqttPrivateServer.IsStarted)
                {
                    _mqttPrivateServer.ValidatingConnectionAsync += _mqttPrivateServer_ValidatingConnectionAsync;
                    _mqttPrivateServer.StartedAsync += _mqttPrivateServer_StartedAsync;
                    _mqttPrivateServer.StoppedAsync += _mqttPrivateServer_StoppedAsync;
                    _mqttPrivateServer.ClientConnectedAsync += _mqttPrivateServer_ClientConnectedAsync;
                    _mqttPrivateServer.ClientDisconnectedAsync += _mqttPrivateServer_ClientDisconnectedAsync;
                    // A successful start raises StartedAsync, which sets
                    // Utility.Instance.isMqttServerStarted.
                    await _mqttPrivateServer.StartAsync();
                }
            }
            catch (Exception)
            {
                // A start failure is not rethrown; the broker is stopped instead, and the caller
                // sees a completed task.
                await _mqttPrivateServer.StopAsync();
            }
        }

        /// <summary>
        /// Detaches every handler attached in StartMQTTPrivateServer and then stops the broker.
        /// Nothing happens when the broker is not started.
        /// </summary>
        public async Task StopMQTTPrivateServer()
        {
            try
            {
                if (_mqttPrivateServer != null && _mqttPrivateServer.IsStarted)
                {
                    // Handlers are removed before stopping, so StoppedAsync does not run for this
                    // stop and isMqttServerStarted keeps its previous value.
                    _mqttPrivateServer.ValidatingConnectionAsync -= _mqttPrivateServer_ValidatingConnectionAsync;
                    _mqttPrivateServer.StartedAsync -= _mqttPrivateServer_StartedAsync;
                    _mqttPrivateServer.StoppedAsync -= _mqttPrivateServer_StoppedAsync;
                    _mqttPrivateServer.ClientConnectedAsync -= _mqttPrivateServer_ClientConnectedAsync;
                    _mqttPrivateServer.ClientDisconnectedAsync -= _mqttPrivateServer_ClientDisconnectedAsync;
                    await _mqttPrivateServer.StopAsync();
                }

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure sets the reason code and returns:
        /// user name, then client id of at least 13 characters, then password. For example, a
        /// 12-character client id with the right user name is refused as ClientIdentifierNotValid
        /// before the password is read.
        /// </summary>
        private Task _mqttPrivateServer_ValidatingConnectionAsync(ValidatingConnectionEventArgs context)
        {
            try
            {
                if (!context.UserName.Equals("oblarex"))
                {
                    // Leaving ReasonCode at a non-success value makes the broker refuse the
                    // connection.
                    context.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                    return Task.CompletedTask;
                }

                if (context.ClientId.Length < 13)
                {
                    context.ReasonCode = MqttConnectReasonCode.ClientIdentifierNotValid;
                    return Task.CompletedTask;
                }

                if (!context.Password.Equals("<MQTT_PASSWORD>"))
                {
                    context.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                    return Task.CompletedTask;
                }

                // Only a connection that passes all three checks is accepted.
                context.ReasonCode = MqttConnectReasonCode.Success;
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // Any exception during validation is logged, and the handler returns a faulted
                // task to the broker.
                _logError.Error(ex, ex.Message);
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// The flag reflects broker state for other parts of the application; it is set here
        /// instead of in StartMQTTPrivateServer.
        /// </summary>
        private Task _mqttPrivateServer_StartedAsync(EventArgs arg)
        {
            Utility.Instance.isMqttServerStarted = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Cleared only when the stop handler is still attached when the broker stops.
        /// </summary>
        private Task _mqttPrivateServer_StoppedAsync(EventArgs arg)
        {
            Utility.Instance.isMqttServerStarted = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads the broker's current sessions, stores their count in
        /// Utility.Instance.MQTTClientCount, and publishes the full list. It does nothing when the
        /// broker is not running.
        /// </summary>
        public async Task HandlePublishMQTTClientListAsync()
        {
            if (_mqttPrivateServer != null && _mqttPrivateServer.IsStarted)
            {
                var clientStatuses = await _mqttPrivateServer.GetClientsAsync();
                var clients = clientStatuses;
                Utility.Instance.MQTTClientCount = clients.Count;
                _ea.GetEvent<MQTTClientListSentEvent>().Publish(clients);
            }
        }

        /// <summary>
        /// Each new connection republishes the client list; errors are logged so they never reach
        /// the broker.
        /// </summary>
        private async Task _mqttPrivateServer_ClientConnectedAsync(ClientConnectedEventArgs arg)
        {
            try
            {
                await HandlePublishMQTTClientListAsync();
            }
            catch (Exception err)
            {
                _logError.Error(err, err.Message);
            }
        }

        /// <summary>
        /// Prunes MQTTClientDict of the client that left and then republishes the client list.
        /// Pruning errors are logged and do not stop the republish.
        /// </summary>
        private async Task _mqttPrivateServer_ClientDisconnectedAsync(ClientDisconnectedEventArgs arg)
        {
            if (_mqttPrivateServer != null && _mqttPrivateServer.IsStarted)
            {
                // Remove disconnected client from MQTTClientDict
                try
                {
                    // A null event argument or client id becomes an empty string, which skips the
                    // pruning.
                    var clientId = arg?.ClientId ?? "";
                    if (!string.IsNullOrEmpty(clientId))
                    {
                        // ToList copies both the values and the keys, so removing entries inside
                        // the loops does not break enumeration.
                        foreach (var platformDict in Utility.Instance.MQTTClientDict.Values.ToList())
                        {
                            foreach (var key in platformDict.Keys.ToList())
                            {
                                // Matches by substring, because broker client ids can carry a
                                // suffix; for example the broker id "T100-Bar" removes the
                                // dictionary key "T100" from every platform that has it.
                                if (!string.IsNullOrEmpty(key) && clientId.Contains(key))
                                {
                                    platformDict.Remove(key);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, "Failed to cleanup MQTTClientDict on disconnect");
                }

                // The count and list are taken after pruning and published just as on connect.
                var clientStatuses = await _mqttPrivateServer.GetClientsAsync();
                var clients = clientStatuses;
                Utility.Instance.MQTTClientCount = clients.Count;
                _ea.GetEvent<MQTTClientListSentEvent>().Publish(clients);
            }
        }

        /// <summary>
        /// When the client is not connected, builds plain-TCP options with credentials and a
        /// persistent session, then starts the managed client. When it is already connected, it
        /// only refreshes subscriptions. Exceptions are rethrown to the caller.
        /// </summary>
        public async Task StartMQTTPrivateClient(string serverIpAddress)
        {
            try
            {
                if (_mqttPrivateClient != null && !_mqttPrivateClient.IsConnected)
                {
                    if (_mqttPrivateClient.IsConnected)
                    {
                        await UnSubscribeMQTTPrivateClientAsync();
                        await SubscribeMQTTPrivateClientAsync();
                    }
                    else
                    {

                        // TLS is off, so the connection to port 1883 is plain TCP.
                        var tlsOptions = new MqttClientTlsOptions
                        {
                            UseTls = false,
                            IgnoreCertificateChainErrors = false,
                            IgnoreCertificateRevocationErrors = false,
                            AllowUntrustedCertificates = false
                        };

                        // The client id is the ticket id, plus "-" and the device name when one is
                        // set; for example ticket "T100" and device "Bar" give "T100-Bar".
                        var restaurantTicketId = Utility.Instance.GetTicketID();
                        if (!String.IsNullOrWhiteSpace(Utility.Instance.SolveNorettings.DeviceName))
                        {
                            restaurantTicketId += ("-" + Utility.Instance.SolveNorettings.DeviceName);
                        }

                        // MQTT 3.1.1 over TCP to the given address on port 1883, the same port the
                        // broker in this class listens on.
                        var options = new MqttClientOptions
                        {
                            ClientId = restaurantTicketId,
                            ProtocolVersion = MqttProtocolVersion.V311,
                            ChannelOptions = new MqttClientTcpOptions
                            {
                                Server = serverIpAddress,
                                Port = 1883,
                                TlsOptions = tlsOptions
                            }
                        };
                        if (options.ChannelOptions == null)
                        {
                            throw new InvalidOperationException();
                        }
                        // The user name must match the one the broker's validation handler
                        // accepts.
                        options.Credentials = new MqttClientCredentials("oblarex", System.Text.Encoding.UTF8.GetBytes("<MQTT_PASSWORD>"));

                        // CleanSession false asks the broker to keep the session and subscriptions
                        // across reconnects. A 15-second keep-alive lets both sides notice a dead
                        // link quickly.
                        options.CleanSession = false;
                        options.KeepAlivePeriod = TimeSpan.FromSeconds(15);

                        // When the managed loop is already running but not connected, it is
                        // stopped and started again with the new options. Handlers are attached
                        // only the first time, so a restart keeps the handlers from the earlier
                        // start.
                        if (_mqttPrivateClient.IsStarted)
                        {
                            await _mqttPrivateClient.StopAsync();
                            Utility.Instance.isMqttClientStarted = false;
                        }
                        else
                        {
                            _mqttPrivateClient.ConnectedAsync += _mqttPrivateClient_ConnectedAsync;
                            _mqttPrivateClient.ConnectingFailedAsync += _mqttPrivateClient_ConnectingFailedAsync;
                            _mqttPrivateClient.DisconnectedAsync += _mqttPrivateClient_DisconnectedAsync;
                            _mqttPrivateClient.ApplicationMessageReceivedAsync += _mqttPrivateClient_ApplicationMessageReceivedAsync;
                            _mqttPrivateClient.SynchronizingSubscriptionsFailedAsync += _mqttPrivateClient_SynchronizingSubscriptionsFailedAsync;
                        }

                        // StartAsync returns once the managed loop is running; the connection
                        // itself is reported later through ConnectedAsync or
                        // ConnectingFailedAsync.
                        await _mqttPrivateClient.StartAsync(new ManagedMqttClientOptions
                        {
                            ClientOptions = options
                        });
                    }
                }
                else
                {
                    // Re-running unsubscribe and subscribe applies the current parent or child
                    // mode topic set without reconnecting.
                    await UnSubscribeMQTTPrivateClientAsync();
                    await SubscribeMQTTPrivateClientAsync();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Detaches the client handlers, unsubscribes, and stops the managed loop. It does nothing
        /// when the loop was never started.
        /// </summary>
        public async Task StopMQTTPrivateClient()
        {
            if (_mqttPrivateClient != null && _mqttPrivateClient.IsStarted)
            {
                try
                {
                    _mqttPrivateClient.ConnectedAsync -= _mqttPrivateClient_ConnectedAsync;
                    _mqttPrivateClient.ConnectingFailedAsync -= _mqttPrivateClient_ConnectingFailedAsync;
                    _mqttPrivateClient.DisconnectedAsync -= _mqttPrivateClient_DisconnectedAsync;
                    _mqttPrivateClient.ApplicationMessageReceivedAsync -= _mqttPrivateClient_ApplicationMessageReceivedAsync;
                    _mqttPrivateClient.SynchronizingSubscriptionsFailedAsync -= _mqttPrivateClient_SynchronizingSubscriptionsFailedAsync;

                    // Unsubscribing publishes the "Stop" status event, and it happens only while
                    // the client is still connected, which is why it runs before StopAsync.
                    await UnSubscribeMQTTPrivateClientAsync();
                    await _mqttPrivateClient.StopAsync();
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// True only while a live broker session exists, not merely while the managed loop is
        /// running.
        /// </summary>
        public bool IsClientConnected()
        {
            return _mqttPrivateClient != null && _mqttPrivateClient.IsConnected;
        }

        /// <summary>
        /// Subscribes first, so the subscription set is rebuilt on every connect and reconnect,
        /// then writes a status line. The arg parameter is optional, so the method can be called
        /// without one.
        /// </summary>
        private async Task _mqttPrivateClient_ConnectedAsync(MqttClientConnectedEventArgs arg = null)
        {
            await SubscribeMQTTPrivateClientAsync();
            try
            {
                // The message always says "localhost", whatever address was passed to
                // StartMQTTPrivateClient.
                var msg = "Connected host: " + "localhost";
                var finalMsg = String.Format("{0}", msg + "\nร้าน " + Utility.Instance.ShopInfo + "\nจาก OBLAREX-Windows v" + Utility.Instance.Version);
                if (Utility.Instance.isDebugMode)
                {
                    Utility.Instance.NotifyTelegramValneLix(finalMsg, TelegramChannel.OBLAREX_RESTAURANT, "");
                }
                // Successful connections are recorded at Error level in the error log, so
                // connection history appears next to real errors.
                _logError.Error(msg);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a message from the connection exception, logs it with that exception, and
        /// swallows any failure so the managed client keeps retrying.
        /// </summary>
        private Task _mqttPrivateClient_ConnectingFailedAsync(ConnectingFailedEventArgs arg)
        {
            try
            {
                var msg = "Connecting failed host: " + "localhost" + ", Ex: " + arg.Exception.Message;
                var finalMsg = String.Format("{0}", msg + "\nร้าน " + Utility.Instance.ShopInfo + "\nจาก OBLAREX-Windows v" + Utility.Instance.Version);
                if (Utility.Instance.isDebugMode)
                {
                    Utility.Instance.NotifyTelegramValneLix(finalMsg, TelegramChannel.OBLAREX_RESTAURANT, "");
                }
                _logError.Error(arg.Exception, msg);
            }
            catch (Exception)
            {
            }
            return Task.CompletedTask;
        }

        private Task _mqttPrivateClient_ConnectionStateChangedAsync(EventArgs arg)
        {
            try
            {
                var msg = String.Format("Connection state changed host: " + "localhost" + ", State: {0}", arg);
                var finalMsg = String.Format("{0}", msg + "\nร้าน " + Utility.Instance.ShopInfo + "\nจาก OBLAREX-Windows v" + Utility.Instance.Version);
                if (Utility.Instance.isDebugMode)
                {
                    Utility.Instance.NotifyTelegramValneLix(finalMsg, TelegramChannel.OBLAREX_RESTAURANT, "");
                }
                _logError.Error(msg);
            }
            catch (Exception)
            {
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Logs a subscription sync failure reported by the managed client; any failure while
        /// logging is swallowed.
        /// </summary>
        private Task _mqttPrivateClient_SynchronizingSubscriptionsFailedAsync(ManagedProcessFailedEventArgs arg)
        {
            try
            {
                var msg = "Synchronizing subscriptions failed host: " + "localhost" + ", State: " + arg.Exception.Message;
                var finalMsg = String.Format("{0}", msg + "\nร้าน " + Utility.Instance.ShopInfo + "\nจาก OBLAREX-Windows v" + Utility.Instance.Version);
                if (Utility.Instance.isDebugMode)
                {
                    Utility.Instance.NotifyTelegramValneLix(finalMsg, TelegramChannel.OBLAREX_RESTAURANT, "");
                }
                _logError.Error(arg.Exception, msg);
            }
            catch (Exception)
            {
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Publishes the "Disconnected" status before logging, so listeners are told even if
        /// formatting the message fails.
        /// </summary>
        private Task _mqttPrivateClient_DisconnectedAsync(MqttClientDisconnectedEventArgs arg)
        {
            try
            {
                _ea.GetEvent<MQTTPrivateConnectedStatusSentEvent>().Publish("Disconnected");
                // Exception can be null on a normal disconnect, so its message is read with the
                // null-conditional operator.
                var msg = string.Format("Disconnected host: " + "localhost" + ", Reason string: {0}, Reason: {1}, Ex: {2}", arg.ReasonString, arg.Reason, arg.Exception?.Message);
                var finalMsg = string.Format("{0}", msg + "\nร้าน " + Utility.Instance.ShopInfo + "\nจาก OBLAREX-Windows v" + Utility.Instance.Version);
                if (Utility.Instance.isDebugMode)
                {
                    Utility.Instance.NotifyTelegramValneLix(finalMsg, TelegramChannel.OBLAREX_RESTAURANT, "");
                }
                _logError.Error(arg.Exception, msg);
            }
            catch (Exception)
            {
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Entry point for every received message. Empty payloads are ignored, child mode is tested
        /// before parent mode (so child wins when both flags are set), and parent mode also drops
        /// topics that parent devices only publish. Exceptions are logged and returned as a faulted
        /// task.
        /// </summary>
        private Task _mqttPrivateClient_ApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs args)
        {
            try
            {
                var topic = args.ApplicationMessage.Topic;
                // Messages with no payload, such as an empty retained message, are dropped before
                // any routing.
                if (args.ApplicationMessage.Payload == null)
                {
                    return Task.CompletedTask;
                }

                // The queue system setting routes messages through the parent path even when
                // parent mode is off.
                var isEnableQueueSystem = Utility.Instance.SolveNorettings.ExtraSettingsObj.isEnableQueueSystem;
                if (Utility.Instance.SolveNorettings.isMQTTPrivateChildMode)
                {
                    return HandleMQTTChildMode(args, "private");
                }
                else if (Utility.Instance.SolveNorettings.isMQTTPrivateParentMode || isEnableQueueSystem)
                {
                    // These are outgoing or informational topics. Any topic containing "response"
                    // is also dropped here, so parent mode never handles replies.
                    if (topic.Contains("summary/print/queue") || topic.Contains("summary/realtime") || topic.Contains("summary/total") || topic.Contains("response") || topic.Contains("test_broadcast"))
                    {
                        return Task.CompletedTask;
                    }
                    else if (topic.Contains("table/all") || topic.Contains("table/active") || topic.Contains("oblarex/order/all"))
                    {
                        return Task.CompletedTask;
                    }
                    else
                    {
                        // Everything else is split by topic family in HandleMQTTParentMode.
                        return HandleMQTTParentMode(args);
                    }
                }
                else
                {
                    // With neither child mode, parent mode nor the queue system enabled, messages
                    // are ignored.
                    return Task.CompletedTask;
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// Subscription choice requires both the private-MQTT switch and the mode flag, while the
        /// received-message routing reads the mode flags alone.
        /// </summary>
        private bool isPrivateParentMode()
        {
            return Utility.Instance.SolveNorettings.isEnableMQTTPrivate && Utility.Instance.SolveNorettings.isMQTTPrivateParentMode;
        }

        private bool isPrivateChildMode()
        {
            return Utility.Instance.SolveNorettings.isEnableMQTTPrivate && Utility.Instance.SolveNorettings.isMQTTPrivateChildMode;
        }

        /// <summary>
        /// Builds the topic list for the current mode, always adds the queue display topics,
        /// subscribes at QoS 2, and publishes "Connected". It does nothing while disconnected, and
        /// errors are logged.
        /// </summary>
        private async Task SubscribeMQTTPrivateClientAsync()
        {
            if (_mqttPrivateClient != null && _mqttPrivateClient.IsConnected)
            {
                try
                {
                    List<MqttTopicFilter> topicFilter = new List<MqttTopicFilter>();
                    if (isPrivateParentMode())
                    {
                        topicFilter = new List<MqttTopicFilter>{
                            new MqttTopicFilter() {
                                // "#" matches every deeper level, so this single filter covers all
                                // new-scheme restaurant topics. The fixed "oblarex/..." filters
                                // that follow cover the older topic scheme and kitchen displays.
                                Topic = "oblarex/v1/restaurant/#",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/restaurant/#",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/order/stock",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/order/all",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/table/all",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/order/create",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/order/update",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/order/update/item",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/order/delete",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/order/move",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/order/split",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/order/print_invoice_windows",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/order/print",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/order/print_invoice",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/table/move",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/table/merge",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/kitchen/initial",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/kitchen/#",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            }
                        };
                    }
                    else if (isPrivateChildMode())
                    {
                        // Child devices listen under their own ticket id, so replies addressed to
                        // this device arrive on "oblarex/v1/restaurant/<ticket id>/...".
                        var restaurantTicketId = Utility.Instance.GetTicketID();
                        topicFilter = new List<MqttTopicFilter>{
                            new MqttTopicFilter() {
                                Topic = "oblarex/v1/restaurant/summary/#",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/v1/restaurant/" + restaurantTicketId + "/#",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/v1/restaurant/table/all",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/v1/restaurant/table/active",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/v1/restaurant/order/stock",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            },
                            new MqttTopicFilter() {
                                Topic = "oblarex/v1/restaurant/test_broadcast",
                                QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                            }
                        };
                    }

                    // Added in every mode, including when neither mode applies, so queue display
                    // traffic is always received while connected.
                    topicFilter.Add(
                        new MqttTopicFilter()
                        {
                            Topic = "oblarex/v1/queue_display/#",
                            QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce,
                        }
                    );

                    // The "Connected" status is published only after the subscribe call returns.
                    await _mqttPrivateClient.SubscribeAsync(topicFilter);
                    _ea.GetEvent<MQTTPrivateConnectedStatusSentEvent>().Publish("Connected");
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
            }
        }

        /// <summary>
        /// Mirrors SubscribeMQTTPrivateClientAsync with plain topic strings, then publishes "Stop".
        /// Any topic added there must be added here, or it stays subscribed in the persistent
        /// session.
        /// </summary>
        public async Task UnSubscribeMQTTPrivateClientAsync()
        {
            if (_mqttPrivateClient != null && _mqttPrivateClient.IsConnected)
            {
                List<string> topicFilter = new List<string>();
                if (isPrivateParentMode())
                {
                    topicFilter = new List<string>{
                        "oblarex/v1/restaurant/#",
                        "oblarex/restaurant/#",
                        "oblarex/order/stock",
                        "oblarex/order/all",
                        "oblarex/table/all",
                        "oblarex/order/create",
                        "oblarex/order/update",
                        "oblarex/order/update/item",
                        "oblarex/order/delete",
                        "oblarex/order/move",
                        "oblarex/order/split",
                        "oblarex/order/print_invoice_windows",
                        "oblarex/order/print",
                        "oblarex/order/print_invoice",
                        "oblarex/table/move",
                        "oblarex/table/merge",
                        "oblarex/kitchen/initial",
                        "oblarex/kitchen/#"
                    };

                    await _mqttPrivateClient.UnsubscribeAsync(topicFilter);
                }
                else if (isPrivateChildMode())
                {
                    // The ticket id must be the same as when subscribing, or the device-specific
                    // filter is not removed.
                    var restaurantTicketId = Utility.Instance.GetTicketID();
                    topicFilter = new List<string>{
                        "oblarex/v1/restaurant/summary/#",
                        "oblarex/v1/restaurant/" + restaurantTicketId+ "/#",
                        "oblarex/v1/restaurant/table/all",
                        "oblarex/v1/restaurant/table/active",
                        "oblarex/v1/restaurant/order/stock",
                        "oblarex/v1/restaurant/test_broadcast"
                    };
                }

                // The queue display filter is removed in every mode, matching the subscribe side.
                topicFilter.Add("oblarex/v1/queue_display/#");

                await _mqttPrivateClient.UnsubscribeAsync(topicFilter);
                _ea.GetEvent<MQTTPrivateConnectedStatusSentEvent>().Publish("Stop");
            }
        }

        /// <summary>
        /// Picks an embedded sound by topic substring, then plays it only when client order sounds
        /// are enabled. Topics that match no sound return before the settings are read, and any
        /// error is logged.
        /// </summary>
        private void PlayClientOrderSoundIfEnabled(string topic)
        {
            try
            {
                if (string.IsNullOrEmpty(topic))
                {
                    return;
                }

                string resourceName;
                // The subtable variant needs its own check, since "create/order/subtable/request"
                // does not contain "create/order/request".
                if (topic.Contains("create/order/request") || topic.Contains("create/order/subtable/request"))
                {
                    resourceName = "solbeto.Sounds.open_table.wav";
                }
                else if (topic.Contains("update/order/request") || topic.Contains("update/order/all/request"))
                {
                    resourceName = "solbeto.Sounds.order_update.wav";
                }
                else if (topic.Contains("remove/table/request"))
                {
                    resourceName = "solbeto.Sounds.order_cancel.wav";
                }
                else if (topic.Contains("status/check_bill/request"))
                {
                    resourceName = "solbeto.Sounds.call_checkout.wav";
                }
                else if (topic.Contains("status/action/request"))
                {
                    resourceName = "solbeto.Sounds.call_staff.wav";
                }
                else
                {
                    return;
                }

                var settings = Utility.Instance.SolveNorettings;
                // A null settings object disables sound. ExtraSettingsObj itself is read without a
                // null check, and any exception from it lands in the catch below.
                if (settings == null || !settings.ExtraSettingsObj.isEnableClientOrderSound)
                {
                    return;
                }

                System.Media.SoundPlayer player;
                // The lock covers only the cache lookup and the player creation; Play runs outside
                // it, so a slow load does not block other handlers longer than needed.
                lock (_clientOrderSoundLock)
                {
                    if (!_clientOrderSoundPlayers.TryGetValue(resourceName, out player))
                    {
                        var stream = System.Reflection.Assembly.GetExecutingAssembly()
                            .GetManifestResourceStream(resourceName);
                        if (stream == null)
                        {
                            // A missing resource caches nothing, so the lookup is tried again on
                            // the next matching message.
                            return;
                        }
                        player = new System.Media.SoundPlayer(stream);
                        // Load reads the whole stream now, so later Play calls reuse the loaded
                        // data.
                        player.Load();
                        _clientOrderSoundPlayers[resourceName] = player;
                    }
                }

                // SoundPlayer.Play returns at once and plays on another thread.
                player.Play();
            }
            catch (Exception ex)
            {
                _logError?.Error(ex, "Failed to play client order sound");
            }
        }

        /// <summary>
        /// Handles one new-scheme restaurant request by passing gates in order: database, own echo,
        /// topic length, client registration, package limit, shop screen open, table in use, merge
        /// or move table in use. Only then does it play a sound and publish one event chosen by
        /// topic. Being async void, callers cannot await it; every exception is caught and logged
        /// here.
        /// </summary>
        public async void HandleTopicForRestaurantMode(MqttApplicationMessageReceivedEventArgs args, string mode = "private", bool checkUpgradePackage = true)
        {
            try
            {
            var currentTicketId = Utility.Instance.GetTicketID();
            // The payload is decoded as UTF-8 and kept raw, because most topics deserialize it
            // again into a topic-specific type.
            var rawPayload = Encoding.UTF8.GetString(args.ApplicationMessage.Payload);
            var currentDbName = Utility.Instance.SolveNorettings.DBName;
            var payload = JsonConvert.DeserializeObject<MQTTRoot>(rawPayload, serializerSettings);
            // A missing database name passes; only a non-empty different name is rejected, so
            // devices of another shop on the same broker are ignored.
            if (!string.IsNullOrWhiteSpace(payload.dbname) && !payload.dbname.Equals(currentDbName))
            {
                return;
            }

            // Drops messages that carry this device's own ticket id, so its own publications are
            // not handled again.
            if (payload.ticket_id.Equals(currentTicketId))
            {
                return;
            }

            // For "oblarex/v1/restaurant/C1/5/create/order/request" the segments are oblarex, v1,
            // restaurant, C1, 5, create, order, request. Public mode removes the two leading
            // segments (a "pp_restaurant/<db>/" prefix), so the same indexes apply.
            var topicSplit = args.ApplicationMessage.Topic.Split('/').ToList();
            if (mode.Equals("public"))
            {
                topicSplit.RemoveAt(0);
                topicSplit.RemoveAt(0);
            }

            // At least four segments are needed for the client id at index 3.
            if (topicSplit.Count < 4)
            {
                return;
            }

            var clientId = topicSplit[3];
            // An absent table segment gives an empty table_no, which never equals "-1" and only
            // matches latestTableNo by its text.
            var table_no = topicSplit.Count > 4 ? topicSplit[4] : "";
            // Devices that send no platform are counted as "android".
            var platform = string.IsNullOrWhiteSpace(payload.platform) ? "android" : payload.platform;

            // Only the first sighting is stored, as "version, current time". The time is never
            // refreshed, so it acts as the first-seen time that ParseFirstSeen reads for package
            // ranking.
            if (Utility.Instance.MQTTClientDict.ContainsKey(platform))
            {
                var dict = Utility.Instance.MQTTClientDict[platform];
                if (!dict.ContainsKey(clientId))
                {
                    dict.Add(clientId, $"{payload.version}, {Utility.Instance.GetDateTimeCurrent()}");
                }
            }
            else
            {
                var dict = new Dictionary<string, string>();
                dict.Add(clientId, $"{payload.version}, {Utility.Instance.GetDateTimeCurrent()}");
                Utility.Instance.MQTTClientDict.Add(platform, dict);
            }
            // Public mode publishes a total across every platform; for example 2 android entries
            // and 1 kitchen entry give 3.
            if (mode.Equals("public"))
            {
                var clientCount = Utility.Instance.MQTTClientDict.Sum(d => d.Value.Count);
                _ea.GetEvent<MQTTClientCountSentEvent>().Publish(clientCount);
            }

            #region Check package upgrade
            if (checkUpgradePackage)
            {
                // Ordering devices across android, ios and windows share one limit. A blocked
                // result only refuses the request when the restaurant package setting is active.
                var (blocked, currentCount, maxAllowed) = await CheckUpgradePackageAsync("order_device", clientId);
                if (blocked && Properties.Settings.Default.isActiveRestaurantPackage)
                {
                    Log.Information("Package limit blocked order_device clientId={ClientId} current={Current} max={Max}", clientId, currentCount, maxAllowed);
                    _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast()
                    {
                        id = clientId,

                        message = $"ใช้เครื่องรับออเดอร์ครบ {Math.Min(currentCount, maxAllowed)}/{maxAllowed} เครื่องแล้ว กรุณาอัพเกรดแพคเกจเพื่อเพิ่มจำนวน"
                    });
                    return;
                }
            }
            #endregion

            // Marks that a device using the new topic scheme has been seen.
            Utility.Instance.isMQTTNewVersion = true;

            //check restaurant app is open and active.
            var isShopViewRunning = _regionManager.Regions["ContentRegion"].NavigationService.Region.Views.ToList()
                                                    .Any(item => item.ToString().Equals("solbeto.Views.ShopTabsView"));

            // The request is refused with a broadcast to the sending client while the main screen
            // is not on the sales view.
            if (!isShopViewRunning)
            {
                _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast()
                {
                    id = clientId,
                    message = "เครื่องหลักยังไม่พร้อมใช้งาน ให้เครื่องหลักเข้าสู่เมนูหน้าขายก่อนเพิ่มออเดอร์"
                });
                return;
            }

            // The topic is shortened and padded to a fixed column width so traffic log lines line
            // up.
            var updatedFixedTopic = FixTopicWidth(args.ApplicationMessage.Topic, "");
            LogMQTTReceived(clientId, JsonConvert.SerializeObject(new { topic = updatedFixedTopic, Payload = payload }));

            //cannot request add table if current table is duplicated
            if (!table_no.Equals("-1") && table_no.Equals(Utility.Instance.latestTableNo.ToString()) && !args.ApplicationMessage.Topic.Contains("payment") && !platform.Equals("E_MENU"))
            {
                // Reached when the request's table equals the table open on this screen
                // (latestTableNo), the table is not "-1", the topic is not a payment, and the
                // platform is not E_MENU; for example table_no "7" while table 7 is open. The
                // client gets a busy message instead.
                _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast()
                {
                    id = clientId,

                    message = "เครื่องหลักกำลังใช้งานโต๊ะนี้อยู่ ไม่สามารถ เพิ่ม/ลด ออเดอร์ใหม่ขณะนี้ได้"
                });
                return;
            }

            // Merge and move requests name several tables, so the from and to lists are both
            // checked against the open table. A payload that fails to parse is ignored, and the
            // request continues.
            if (args.ApplicationMessage.Topic.Contains("merge/all/request") ||
                args.ApplicationMessage.Topic.Contains("move/all/request") ||
                args.ApplicationMessage.Topic.Contains("move/split/request"))
            {
                try
                {
                    var mqttPayload = JsonConvert.DeserializeObject<InfoResponseMQTTList<object>>(rawPayload, serializerSettings);
                    // Ids are compared as strings because the lists are deserialized as plain
                    // objects.
                    var fromIds = mqttPayload.from.Select(item => item.ToString()).ToList();
                    var toIds = mqttPayload.to.Select(item => item.ToString()).ToList();
                    if (fromIds.Any(item => item.Equals(Utility.Instance.latestTableNo.ToString())) || toIds.Any(item => item.Equals(Utility.Instance.latestTableNo.ToString())))
                    {
                        _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast()
                        {
                            id = clientId,

                            message = "เครื่องหลักกำลังใช้งานโต๊ะนี้อยู่ ไม่สามารถ เพิ่ม/ลด ออเดอร์ใหม่ขณะนี้ได้"
                        });
                        return;
                    }
                }
                catch (Exception) { }
            }

            // The sound plays only after every gate has passed, so a refused request makes no
            // sound.
            PlayClientOrderSoundIfEnabled(args.ApplicationMessage.Topic);

            // Cases match by substring, and the first match wins, so a new case must not contain
            // an earlier case's text or it will never run. The broad "/status/" case catches every
            // status topic not matched above it.
            switch (args.ApplicationMessage.Topic)
            {
                // The summary print queue request names no table or ticket id.
                case var s when s.Contains("get/summary/print/queue"):
                    var raw_print_queue = new MQTTTRequest<object>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        client_id = clientId,
                    };
                    _ea.GetEvent<MQTTGetSummaryPrintQueueSentEvent>().Publish(raw_print_queue);
                    break;
                case var s when s.Contains("get/queue/receipt/request"):
                    var queue_receipt = new MQTTTRequest<object>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        client_id = clientId,
                        table_no = table_no,
                        ticket_id = currentTicketId,
                    };
                    _ea.GetEvent<MQTTQueueReceiptRequestEvent>().Publish(queue_receipt);
                    break;
                case var s when s.Contains("get/queue/pausesale/request"):
                    var queue_pausesale = new MQTTTRequest<object>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        client_id = clientId,
                        table_no = table_no,
                        ticket_id = currentTicketId,
                    };
                    _ea.GetEvent<MQTTQueuePauseSaleRequestEvent>().Publish(queue_pausesale);
                    break;
                // Only the order-details request passes the device's own platform value, which may
                // be null, unlike the android default used for registration.
                case var s when s.Contains("get/order/request"):
                    var raw_data = new MQTTTRequest<object>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        client_id = clientId,
                        table_no = table_no,
                        ticket_id = currentTicketId,
                        platform = payload.platform,
                    };
                    _ea.GetEvent<MQTTOrderRequestEvent>().Publish(raw_data);
                    break;
                case var s when s.Contains("create/order/request"):
                    // Order-changing topics deserialize the full payload as a list of
                    // PauseSaleMQTT and pass it with the client and table.
                    var raw_create_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                    var raw_create_view_model = new MQTTTRequest<PauseSaleMQTT>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_create_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTCreateOrderRequestEvent>().Publish(raw_create_view_model);
                    break;
                case var s when s.Contains("create/order/subtable/request"):
                    var raw_create_sub_table_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                    var raw_create_sub_table_view_model = new MQTTTRequest<PauseSaleMQTT>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_create_sub_table_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTCreateOrderRequestEvent>().Publish(raw_create_sub_table_view_model);
                    break;
                case var s when s.Contains("update/order/request"):
                    var raw_update_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                    var raw_update_view_model = new MQTTTRequest<PauseSaleMQTT>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_update_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTUpdateOrderItemRequestEvent>().Publish(raw_update_view_model);
                    break;
                case var s when s.Contains("update/order/subtable/request"):
                    break;
                case var s when s.Contains("update/order/all/request"):
                    //update and cancel all
                    var raw_update_all_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                    var raw_update_all_view_model = new MQTTTRequest<PauseSaleMQTT>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_update_all_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTUpdateOrderAllRequestEvent>().Publish(raw_update_all_view_model);
                    break;
                case var s when s.Contains("remove/table/request"):
                    var raw_remove_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                    var raw_remove_view_model = new MQTTTRequest<PauseSaleMQTT>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_remove_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTRemoveTableRequestEvent>().Publish(raw_remove_view_model);
                    break;
                case var s when s.Contains("manage/table/request"):
                    var raw_manage_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                    var raw_manage_view_model = new MQTTTRequest<PauseSaleMQTT>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_manage_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTManageTableRequestEvent>().Publish(raw_manage_view_model);
                    break;
                case var s when s.Contains("merge/all/request"):
                    // Read table info from kiosk/windows mqtt request
                    var raw_merge_all_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                    var raw_merge_all_all_view_model = new MQTTTRequest<PauseSaleMQTT>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_merge_all_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTMergeAllRequestEvent>().Publish(raw_merge_all_all_view_model);
                    break;
                case var s when s.Contains("move/all/request"):
                    // Read data from kiosk/windows mqtt request
                    var raw_move_all_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                    var raw_move_all_all_view_model = new MQTTTRequest<PauseSaleMQTT>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_move_all_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTMoveAllRequestEvent>().Publish(raw_move_all_all_view_model);
                    break;
                case var s when s.Contains("move/split/request"):
                    // Read data from kiosk/windows mqtt request
                    var raw_move_split_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                    var raw_move_split_split_all_view_model = new MQTTTRequest<PauseSaleMQTT>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_move_split_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTMoveSplitRequestEvent>().Publish(raw_move_split_split_all_view_model);
                    break;
                case var s when s.Contains("payment/all/request"):
                    var raw_payment_all_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                    var raw_payment_all_view_model = new MQTTTRequest<PauseSaleMQTT>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_payment_all_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTPaymentAllRequestEvent>().Publish(raw_payment_all_view_model);
                    break;
                case var s when s.Contains("payment/split/request"):
                    var raw_payment_split_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                    var raw_payment_split_view_model = new MQTTTRequest<PauseSaleMQTT>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_payment_split_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTPaymentSplitRequestEvent>().Publish(raw_payment_split_view_model);
                    break;
                case var s when s.Contains("print/kitchen/request"):
                    var raw_print_kitchen_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                    var raw_print_kitchen_view_model = new MQTTTRequest<PauseSaleMQTT>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_print_kitchen_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTPrintKitchenRequestEvent>().Publish(raw_print_kitchen_view_model);
                    break;
                // Kitchen notes carry TicketMessage items instead of orders.
                case var s when s.Contains("print/kitchen/note/request"):
                    var raw_print_kitchen_note_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<TicketMessage>>(rawPayload, serializerSettings);
                    var raw_print_kitchen_note_view_model = new MQTTTRequest<TicketMessage>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_print_kitchen_note_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTPrintKitchenNoteRequestEvent>().Publish(raw_print_kitchen_note_view_model);
                    break;
                case var s when s.Contains("print/invoice/request"):
                    var raw_print_invoice_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                    var raw_print_invoice_view_model = new MQTTTRequest<PauseSaleMQTT>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_print_invoice_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTPrintInvoiceRequestEvent>().Publish(raw_print_invoice_view_model);
                    break;
                // Subtable invoice topics have a subtable segment between "subtable/" and
                // "/request", so the topic is matched by its prefix and its ending.
                case var s when s.Contains("print/invoice/subtable/") && s.EndsWith("/request"):
                    var raw_print_sub_table_invoice_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                    var raw_print_sub_table_invoice_view_model = new MQTTTRequest<PauseSaleMQTT>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_print_sub_table_invoice_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTPrintSubTableInvoiceRequestEvent>().Publish(raw_print_sub_table_invoice_view_model);
                    break;
                case var s when s.Contains("print/invoice/split/request"):
                    var raw_print_invoice_split_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                    var raw_print_invoice_split_view_model = new MQTTTRequest<PauseSaleMQTT>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_print_invoice_split_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTPrintInvoiceSplitRequestEvent>().Publish(raw_print_invoice_split_view_model);
                    break;
                // Placed after "get/summary/print/queue", which is tested first.
                case var s when s.Contains("summary/request"):
                    var raw_summary_data = new MQTTTRequest<object>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        client_id = clientId,
                        table_no = table_no,
                        ticket_id = currentTicketId,
                    };
                    _ea.GetEvent<MQTTSummaryRequestEvent>().Publish(raw_summary_data);
                    break;
                case var s when s.Contains("/status/"):
                    // The status name is segment 6; for
                    // "oblarex/v1/restaurant/C1/5/status/check_bill/request" it is "check_bill".
                    // The transaction id from the payload goes along so the reply can be matched.
                    string status = topicSplit[6];
                    var raw_status_data = new MQTTTRequest<object>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        client_id = clientId,
                        table_no = table_no,
                        ticket_id = currentTicketId,
                        status = status,
                        transaction_id = payload.transaction_id,
                    };
                    _ea.GetEvent<MQTTUpdateStatusRequestEvent>().Publish(raw_status_data);
                    break;
                case var s when s.Contains("/query/order/request"):
                    // Order queries use their own payload type and request wrapper.
                    var raw_query_data = JsonConvert.DeserializeObject<MQTTTRequestQueryOrder>(rawPayload, serializerSettings);
                    var raw_query_view_model = new MQTTTOrderQueryRequest<object>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        client_id = clientId,
                        table_no = table_no,
                        payload = raw_query_data,
                        transaction_id = payload.transaction_id,
                        ticket_id = currentTicketId
                    };
                    _ea.GetEvent<MQTTQueryOrderRequestEvent>().Publish(raw_query_view_model);
                    break;

                case var s when s.Contains("update/subtable/request"):
                    var raw_update_subtable_data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                    var raw_update_subtable_view_model = new MQTTTRequest<PauseSaleMQTT>()
                    {
                        topic = args.ApplicationMessage.Topic,
                        payload = raw_update_subtable_data,
                        client_id = clientId,
                        table_no = table_no
                    };
                    _ea.GetEvent<MQTTUpdateSubTableRequestEvent>().Publish(raw_update_subtable_view_model);
                    break;
            }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Returns the client ids registered for a platform, or an empty list when the platform has
        /// none.
        /// </summary>
        private List<string> getPlatformIds(string platform)
        {
            if (Utility.Instance.MQTTClientDict.ContainsKey(platform))
            {
                var dict = Utility.Instance.MQTTClientDict[platform];
                return dict.Select(item => item.Key).ToList();
            }
            return new List<string>();
        }

        /// <summary>
        /// Decides whether clientId must be refused under the package limit. When the online
        /// devices exceed the limit, they are ranked by first-seen time (oldest first, ties by id)
        /// and only the first maxAllowed stay allowed. Example: limit 2, A, B and C online, seen in
        /// that order, gives (true, 3, 2) for C and (false, 3, 2) for A. Any exception returns
        /// not-blocked.
        /// </summary>
        private async Task<(bool blocked, int currentCount, int maxAllowed)> CheckUpgradePackageAsync(string platform, string clientId)
        {
            try
            {
                if (_package == null)
                {
                    return (false, 0, 0);
                }

                // Online means holding a broker session right now, not merely being in
                // MQTTClientDict.
                var clientStatuses = await _mqttPrivateServer.GetClientsAsync();

                List<string> stripPlatformIds;
                int maxAllowed;
                List<string> includePlatforms;
                switch (platform)
                {
                    case "kitchen":
                        stripPlatformIds = getPlatformIds("kitchen");
                        maxAllowed = _package.limit_restaurant_display;
                        includePlatforms = new List<string> { "kitchen" };
                        break;
                    case "order_device":
                        var androidIds = getPlatformIds("android");
                        var iosIds = getPlatformIds("ios");
                        var windowsIds = getPlatformIds("windows");
                        // Union drops ids registered under more than one platform, so each is
                        // counted once.
                        stripPlatformIds = androidIds.Union(iosIds).Union(windowsIds).ToList();
                        maxAllowed = _package.limit_restaurant_device_for_order;
                        includePlatforms = new List<string> { "android", "ios", "windows" };
                        break;
                    default:
                        return (false, 0, 0);
                }

                // Broker ids are matched by substring, because a session id can carry a suffix
                // after the registered id.
                var onlineClients = clientStatuses.Where(client => stripPlatformIds.Any(id => client.Id.Contains(id))).ToList();
                // At or under the limit nobody is blocked, but the real count is still returned
                // for the message.
                if (onlineClients.Count <= maxAllowed)
                {
                    return (false, onlineClients.Count, maxAllowed);
                }

                var seenByApp = new Dictionary<string, DateTime>();
                foreach (var platformKey in includePlatforms)
                {
                    if (Utility.Instance.MQTTClientDict.ContainsKey(platformKey))
                    {
                        var dict = Utility.Instance.MQTTClientDict[platformKey];
                        foreach (var kv in dict.ToList())
                        {
                            // Later platforms overwrite earlier ones for the same id, which only
                            // matters when an id appears under two platforms.
                            seenByApp[kv.Key] = ParseFirstSeen(kv.Value);
                        }
                    }
                }

                var rank = new List<KeyValuePair<string, DateTime>>();
                foreach (var online in onlineClients)
                {
                    var stripId = stripPlatformIds.FirstOrDefault(id => online.Id.Contains(id));
                    if (string.IsNullOrEmpty(stripId))
                    {
                        continue;
                    }
                    // An online client with no parsable first-seen time ranks last through
                    // DateTime.MaxValue.
                    var firstSeen = seenByApp.ContainsKey(stripId) ? seenByApp[stripId] : DateTime.MaxValue;
                    rank.Add(new KeyValuePair<string, DateTime>(stripId, firstSeen));
                }

                // Sorting by time and then by ordinal id makes the ranking stable, so the same
                // devices stay allowed on every check.
                var allowedStripIds = rank
                    .OrderBy(r => r.Value)
                    .ThenBy(r => r.Key, StringComparer.Ordinal)
                    .Take(maxAllowed)
                    .Select(r => r.Key)
                    .ToList();

                var blocked = !allowedStripIds.Contains(clientId);
                return (blocked, onlineClients.Count, maxAllowed);
            }
            catch (Exception)
            {
                return (false, 0, 0);
            }
        }

        /// <summary>
        /// Reads the first-seen time from a MQTTClientDict value. Restaurant entries are "version,
        /// time", and only the text after the first ", " is parsed; kitchen entries hold just the
        /// time and are parsed whole. Empty or unparsable values give DateTime.MaxValue.
        /// </summary>
        private static DateTime ParseFirstSeen(string dictValue)
        {
            if (string.IsNullOrWhiteSpace(dictValue))
            {
                return DateTime.MaxValue;
            }
            var datePart = dictValue;
            var commaIndex = datePart.IndexOf(", ", StringComparison.Ordinal);
            if (commaIndex >= 0)
            {
                datePart = datePart.Substring(commaIndex + 2).Trim();
            }
            // Parsing uses the invariant culture, and a value without a zone is taken as UTC, so
            // the same text always gives the same instant.
            if (DateTime.TryParse(datePart, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed))
            {
                return parsed;
            }
            return DateTime.MaxValue;
        }

        /// <summary>
        /// Handles kitchen display topics. Public mode strips the database prefix; order actions on
        /// the table open on this screen are refused; then exact topics (initial, test_link) or
        /// action substrings pick the event. The initial message also registers the display and
        /// checks the package limit.
        /// </summary>
        public async Task HandleTopicForKitchenMode(MqttApplicationMessageReceivedEventArgs args, string mode = "private", bool checkUpgradePackage = true)
        {
            var topic = args.ApplicationMessage.Topic;
            if (mode.Equals("public"))
            {
                var currentDbName = Utility.Instance.SolveNorettings.DBName;
                // For example "pp_restaurant/shop1/oblarex/kitchen/initial" becomes
                // "oblarex/kitchen/initial" when the database name is "shop1".
                topic = topic.Replace("pp_restaurant/" + currentDbName + "/", "");
            }

            var rawPayload = Encoding.UTF8.GetString(args.ApplicationMessage.Payload);

            if (topic.Contains("order_done") || topic.Contains("order_delete") || topic.Contains("order_cooking") ||
                topic.Contains("order_priority") || topic.Contains("order_print") || topic.Contains("order_issue"))
            {
                try
                {
                    // This split uses the original topic and removes two segments in public mode,
                    // which gives the same indexes as the stripped topic.
                    var topicSplit = args.ApplicationMessage.Topic.Split('/').ToList();
                    if (mode.Equals("public"))
                    {
                        topicSplit.RemoveAt(0);
                        topicSplit.RemoveAt(0);
                    }

                    if (topicSplit.Count < 3)
                    {
                        return;
                    }

                    // For "oblarex/kitchen/K7/order_done" the display id is "K7", the segment at
                    // index 2.
                    var id = topicSplit[2];
                    var payload = JsonConvert.DeserializeObject<KitchenDisplayAction>(rawPayload, serializerSettings);
                    // A payload without order_table makes this throw, and the empty catch lets the
                    // action proceed without the table check.
                    var table_no = payload.order_table.table_no.ToString();
                    if (!table_no.Equals("-1") && table_no.Equals(Utility.Instance.latestTableNo.ToString()))
                    {
                        _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast()
                        {
                            id = id,

                            message = "เครื่องหลักกำลังใช้งานโต๊ะนี้อยู่ ไม่สามารถปรับปรุงสถานะออเดอร์ ขณะนี้ได้"
                        });
                        return;
                    }
                }
                catch (Exception) { }
            }

            switch (topic)
            {
                // Registers the display, checks the package limit, then publishes to the shop or
                // the dashboard listener depending on which view is open.
                case "oblarex/kitchen/initial":
                    var response = JsonConvert.DeserializeObject<KitchenDisplayInitial>(rawPayload, serializerSettings);

                    #region Check package upgrade
                    const string kitchenPlatformKey = "kitchen";
                    if (Utility.Instance.MQTTClientDict.ContainsKey(kitchenPlatformKey))
                    {
                        var dict = Utility.Instance.MQTTClientDict[kitchenPlatformKey];
                        if (!dict.ContainsKey(response.uuid))
                        {
                            // Kitchen entries store only the time, without a version;
                            // ParseFirstSeen handles both forms.
                            dict.Add(response.uuid, Utility.Instance.GetDateTimeCurrent());
                        }
                    }
                    else
                    {
                        var dict = new Dictionary<string, string>();
                        dict.Add(response.uuid, Utility.Instance.GetDateTimeCurrent());
                        Utility.Instance.MQTTClientDict.Add(kitchenPlatformKey, dict);
                    }
                    if (mode.Equals("public"))
                    {
                        var clientCount = Utility.Instance.MQTTClientDict.Sum(d => d.Value.Count);
                        _ea.GetEvent<MQTTClientCountSentEvent>().Publish(clientCount);
                    }
                    if (checkUpgradePackage)
                    {
                        // Displays use the kitchen limit and are identified by the uuid in the
                        // payload, not by a topic segment.
                        var (blocked, currentCount, maxAllowed) = await CheckUpgradePackageAsync(kitchenPlatformKey, response.uuid);
                        if (blocked && Properties.Settings.Default.isActiveRestaurantPackage)
                        {
                            Log.Information("Package limit blocked kitchen clientId={ClientId} current={Current} max={Max}", response.uuid, currentCount, maxAllowed);
                            _ea.GetEvent<MQTTSettingsSendBroadcastByIDForKitchenSentEvent>().Publish(new MqttBroadCast()
                            {
                                id = response.uuid,
                                message = $"ใช้หน้าจอห้องครัวครบ {Math.Min(currentCount, maxAllowed)}/{maxAllowed} เครื่องแล้ว กรุณาอัพเกรดแพคเกจเพื่อเพิ่มจำนวน"
                            });
                            return;
                        }
                    }
                    #endregion
                    var isShopViewRunning = _regionManager.Regions["ContentRegion"].NavigationService.Region.Views.ToList()
                                                    .FindIndex(item => item.ToString().Equals("solbeto.Views.ShopTabsView")) > -1;
                    // Exactly one of the two events is published, chosen by whether the sales view
                    // is open.
                    if (isShopViewRunning) //is select shop
                    {
                        _ea.GetEvent<MQTTReceiveKitchenDisplayInitialSentEvent>().Publish(response);
                    }
                    else if (!isShopViewRunning) //is dashboard view
                    {
                        _ea.GetEvent<MQTTReceiveKitchenDisplayInitialForDashboardSentEvent>().Publish(response);
                    }
                    break;
                // A test link is routed like the initial message but skips registration and the
                // package check.
                case "oblarex/kitchen/test_link":
                    var responseTestLink = JsonConvert.DeserializeObject<KitchenDisplayInitial>(rawPayload, serializerSettings);
                    var isShopViewRunning2 = _regionManager.Regions["ContentRegion"].NavigationService.Region.Views.ToList()
                                                    .FindIndex(item => item.ToString().Equals("solbeto.Views.ShopTabsView")) > -1;
                    if (isShopViewRunning2) //is select shop
                    {
                        _ea.GetEvent<MQTTReceiveKitchenDisplayTestLinkSentEvent>().Publish(responseTestLink);
                    }
                    else if (!isShopViewRunning2) //is dashboard view
                    {
                        _ea.GetEvent<MQTTReceiveKitchenDisplayTestLinkForDashboardSentEvent>().Publish(responseTestLink);
                    }
                    break;
                case var s when s.Contains("order_done"):
                    var orderDoneResponse = JsonConvert.DeserializeObject<KitchenDisplayAction>(rawPayload, serializerSettings);
                    // ShowId is segment 2 of the stripped topic, the id of the display that sent
                    // the action.
                    orderDoneResponse.ShowId = topic.Split('/').ToList()[2];
                    _ea.GetEvent<MQTTReceiveKitchenDisplayDoneSentEvent>().Publish(orderDoneResponse);
                    break;
                case var s when s.Contains("order_delete"):
                    var orderDeleteResponse = JsonConvert.DeserializeObject<KitchenDisplayAction>(rawPayload, serializerSettings);
                    orderDeleteResponse.ShowId = topic.Split('/').ToList()[2];
                    _ea.GetEvent<MQTTReceiveKitchenDisplayCancelSentEvent>().Publish(orderDeleteResponse);
                    break;
                case var s when s.Contains("order_cooking"):
                    var orderCookingResponse = JsonConvert.DeserializeObject<KitchenDisplayAction>(rawPayload, serializerSettings);
                    orderCookingResponse.ShowId = topic.Split('/').ToList()[2];
                    _ea.GetEvent<MQTTReceiveKitchenDisplayCookingSentEvent>().Publish(orderCookingResponse);
                    break;
                case var s when s.Contains("order_priority"):
                    var orderPriorityResponse = JsonConvert.DeserializeObject<KitchenDisplayAction>(rawPayload, serializerSettings);
                    orderPriorityResponse.ShowId = topic.Split('/').ToList()[2];
                    _ea.GetEvent<MQTTReceiveKitchenDisplayPrioritySentEvent>().Publish(orderPriorityResponse);
                    break;
                case var s when s.Contains("order_print"):
                    var orderPrintResponse = JsonConvert.DeserializeObject<KitchenDisplayAction>(rawPayload, serializerSettings);
                    orderPrintResponse.ShowId = topic.Split('/').ToList()[2];
                    _ea.GetEvent<MQTTReceiveKitchenDisplayPrintSentEvent>().Publish(orderPrintResponse);
                    break;
                case var s when s.Contains("order_issue"):
                    var orderIssueResponse = JsonConvert.DeserializeObject<KitchenDisplayAction>(rawPayload, serializerSettings);
                    orderIssueResponse.ShowId = topic.Split('/').ToList()[2];
                    _ea.GetEvent<MQTTReceiveKitchenDisplayIssueSentEvent>().Publish(orderIssueResponse);
                    break;
                // Clear-all is not in the table check list above, so it is never refused for the
                // open table.
                case var s when s.Contains("order_clear_all"):
                    var orderClearAllResponse = JsonConvert.DeserializeObject<KitchenDisplayConditionAction>(rawPayload, serializerSettings);
                    orderClearAllResponse.ShowId = topic.Split('/').ToList()[2];
                    _ea.GetEvent<MQTTReceiveKitchenDisplayClearOrderAllSentEvent>().Publish(orderClearAllResponse);
                    break;
            }
        }

        /// <summary>
        /// Handles the older topic scheme, where every payload is one list of PauseSale. Database
        /// and own-ticket filters apply first; fixed topics map one-to-one to events, and
        /// "oblarex/restaurant/..." requests pass screen and table gates. Each handled topic sets
        /// isMQTTOldVersion.
        /// </summary>
        private Task HandleTopicForRestaurantOldMode(MqttApplicationMessageReceivedEventArgs args)
        {
            var rawPayload = Encoding.UTF8.GetString(args.ApplicationMessage.Payload);
            var currentDbName = Utility.Instance.SolveNorettings.DBName;
            var currentTicketId = Utility.Instance.GetTicketID();
            var topic = args.ApplicationMessage.Topic;
            var payload = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(rawPayload, serializerSettings);

            if (!string.IsNullOrWhiteSpace(payload.dbname) && !payload.dbname.Equals(currentDbName))
            {
                return Task.CompletedTask;
            }

            if (payload.ticket_id.Equals(currentTicketId))
            {
                return Task.CompletedTask;
            }

            switch (topic)
            {
                // Stock and full-order topics match by substring; the other fixed topics must
                // match exactly.
                case var s when s.Contains("oblarex/order/stock"):
                    Utility.Instance.isMQTTOldVersion = true;
                    _ea.GetEvent<MQTTReceiveOrderStockSentEvent>().Publish(payload);
                    break;

                case var s when s.Contains("oblarex/order/all"):
                    Utility.Instance.isMQTTOldVersion = true;
                    _ea.GetEvent<MQTTReceiveOrderAllSentEvent>().Publish(payload);
                    // When the sales view is not open, the dashboard also gets the full order
                    // list.
                    if (!_regionManager.Regions["ContentRegion"].NavigationService.Region.Views.ToList().Any(item => item.ToString().Equals("solbeto.Views.ShopTabsView")))
                        _ea.GetEvent<MQTTReceiveOrderAllForDashboardSentEvent>().Publish(payload);
                    break;

                case "oblarex/order/create":
                    Utility.Instance.isMQTTOldVersion = true;
                    _ea.GetEvent<MQTTOrderAddSentEvent>().Publish(payload);
                    break;

                case "oblarex/order/update":
                    Utility.Instance.isMQTTOldVersion = true;
                    _ea.GetEvent<MQTTOrderUpdateAllSentEvent>().Publish(payload);
                    break;

                case "oblarex/order/update/item":
                    Utility.Instance.isMQTTOldVersion = true;
                    _ea.GetEvent<MQTTOrderUpdateItemSentEvent>().Publish(payload);
                    break;

                case "oblarex/order/delete":
                    Utility.Instance.isMQTTOldVersion = true;
                    _ea.GetEvent<MQTTOrderDeleteSentEvent>().Publish(payload);
                    break;

                case "oblarex/order/move":
                    Utility.Instance.isMQTTOldVersion = true;
                    _ea.GetEvent<MQTTMoveSplitForWindowsSentEvent>().Publish(payload);
                    break;

                case "oblarex/order/split":
                    Utility.Instance.isMQTTOldVersion = true;
                    _ea.GetEvent<MQTTPaymentSplitForWindowsSentEvent>().Publish(payload);
                    break;

                case "oblarex/order/print_invoice_windows":
                    Utility.Instance.isMQTTOldVersion = true;
                    _ea.GetEvent<MQTTPrintInvoiceForWindowsSentEvent>().Publish(payload);
                    break;

                case "oblarex/order/print":
                    Utility.Instance.isMQTTOldVersion = true;
                    _ea.GetEvent<MQTTOrderPrintSentEvent>().Publish(payload);
                    break;

                case "oblarex/order/print_invoice":
                    Utility.Instance.isMQTTOldVersion = true;
                    _ea.GetEvent<MQTTOrderPrintInvoiceSentEvent>().Publish(payload);
                    break;

                case "oblarex/table/move":
                    Utility.Instance.isMQTTOldVersion = true;
                    _ea.GetEvent<MQTTTableMoveSentEvent>().Publish(payload);
                    break;

                case "oblarex/table/merge":
                    Utility.Instance.isMQTTOldVersion = true;
                    _ea.GetEvent<MQTTTableMergeSentEvent>().Publish(payload);
                    break;

                // For "oblarex/restaurant/C1/05/order/request" the client is "C1" and "05" parses
                // to table_no "5". A missing or non-numeric table segment leaves table_no at "-1".
                case var s when s.Contains("oblarex/restaurant"):
                    var topicSplit = topic.Split('/').ToList();
                    if (topicSplit.Count < 3)
                    {
                        return Task.CompletedTask;
                    }

                    var client_id = topicSplit[2];
                    var client_table_inx = topicSplit.Count > 3 ? topicSplit[3] : "";
                    var table_no = "-1";
                    int parsed;
                    if (int.TryParse(client_table_inx, out parsed))
                    {
                        table_no = $"{parsed}";
                    }

                    #region Check restaurant app is open and active

                    Utility.Instance.isMQTTOldVersion = true;

                    var isShopViewRunning = _regionManager.Regions["ContentRegion"].NavigationService.Region.Views.ToList()
                                                        .Any(item => item.ToString().Equals("solbeto.Views.ShopTabsView"));

                    if (!isShopViewRunning)
                    {
                        _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast()
                        {
                            id = client_id,
                            message = "เครื่องหลักยังไม่พร้อมใช้งาน ให้เครื่องหลักเข้าสู่เมนูหน้าขายก่อนเพิ่มออเดอร์"
                        });
                        return Task.CompletedTask;
                    }
                    // The busy check compares the raw table segment text with latestTableNo, not
                    // the parsed table_no.
                    if (client_table_inx.Equals(Utility.Instance.latestTableNo.ToString()))
                    {
                        _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast()
                        {
                            id = client_id,
                            message = "เครื่องหลักกำลังใช้งานโต๊ะนี้อยู่ ไม่สามารถ เพิ่ม/ลด ออเดอร์ใหม่ขณะนี้ได้"
                        });
                        return Task.CompletedTask;
                    }
                    #endregion

                    #region Restaurant

                    //Summary all
                    if (topic.Contains("/summary/request"))
                    {
                        _ea.GetEvent<MQTTSummaryAllSentEvent>().Publish(new MQTTTRequest<object>()
                        {
                            topic = topic,
                            client_id = client_id,
                            table_no = table_no,
                            ticket_id = currentTicketId,
                        });
                    }
                    //Table detail
                    else if (topic.Contains("/order/request"))
                    {
                        _ea.GetEvent<MQTTOrderDetailSentEvent>().Publish(new MQTTTRequest<object>()
                        {
                            topic = topic,
                            client_id = client_id,
                            table_no = table_no,
                            ticket_id = currentTicketId,
                        });
                    }
                    //Table status
                    else if (topic.Contains("/status/") && topic.Contains("/request"))
                    {
                        // In this scheme the status is segment 5; for
                        // "oblarex/restaurant/C1/5/status/check_bill/request" it is "check_bill".
                        string status = topicSplit[5];
                        _ea.GetEvent<MQTTTableStatusSentEvent>().Publish(new MQTTTRequest<object>()
                        {
                            topic = topic,
                            client_id = client_id,
                            table_no = table_no,
                            ticket_id = currentTicketId,
                            status = status,
                            transaction_id = payload.transaction_id,
                        });
                    }
                    else if (topic.Contains("merge/all/request"))
                    {
                        // Read data from kiosk/windows mqtt request
                        _ea.GetEvent<MQTTMergeAllSentEvent>().Publish(new MQTTTRequest<PauseSale>()
                        {
                            topic = topic,
                            client_id = client_id,
                            table_no = table_no,
                            payload = payload
                        });
                    }
                    else if (topic.Contains("move/all/request"))
                    {
                        // Read data from kiosk/windows mqtt request
                        _ea.GetEvent<MQTTMoveAllSentEvent>().Publish(new MQTTTRequest<PauseSale>()
                        {
                            topic = topic,
                            client_id = client_id,
                            table_no = table_no,
                            payload = payload
                        });
                    }
                    else if (topic.Contains("move/split/request"))
                    {
                        // Read data from kiosk/windows mqtt request
                        _ea.GetEvent<MQTTMoveSplitSentEvent>().Publish(new MQTTTRequest<PauseSale>()
                        {
                            topic = topic,
                            client_id = client_id,
                            table_no = table_no,
                            payload = payload
                        });
                    }
                    else if (topic.Contains("payment/all/request"))
                    {
                        _ea.GetEvent<MQTTPaymentAllSentEvent>().Publish(new MQTTTRequest<PauseSale>()
                        {
                            topic = topic,
                            client_id = client_id,
                            table_no = table_no,
                            payload = payload
                        });
                    }
                    else if (topic.Contains("payment/split/request"))
                    {
                        _ea.GetEvent<MQTTPaymentSplitSentEvent>().Publish(new MQTTTRequest<PauseSale>()
                        {
                            topic = topic,
                            client_id = client_id,
                            table_no = table_no,
                            payload = payload
                        });
                    }
                    else if (topic.Contains("print/kitchen/request"))
                    {
                        _ea.GetEvent<MQTTPrintKitchenSentEvent>().Publish(new MQTTTRequest<PauseSale>()
                        {
                            topic = topic,
                            client_id = client_id,
                            table_no = table_no,
                            payload = payload
                        });
                    }
                    else if (topic.Contains("print/invoice/request"))
                    {
                        _ea.GetEvent<MQTTPrintInvoiceSentEvent>().Publish(new MQTTTRequest<PauseSale>()
                        {
                            topic = topic,
                            client_id = client_id,
                            table_no = table_no,
                            payload = payload
                        });
                    }
                    else if (topic.Contains("remove/table/request"))
                    {
                        _ea.GetEvent<MQTTRemoveTableSentEvent>().Publish(new MQTTTRequest<PauseSale>()
                        {
                            topic = topic,
                            client_id = client_id,
                            table_no = table_no,
                            payload = payload
                        });
                    }
                    #endregion

                    break;
                default:
                    break;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handles queue display topics "oblarex/v1/queue_display/&lt;device&gt;/...". Messages
        /// from this device's own ticket id are dropped, and the rest map to update, publish-all or
        /// all-queues events.
        /// </summary>
        private Task HandleTopicForQueueDisplay(MqttApplicationMessageReceivedEventArgs args)
        {
            var topic = args.ApplicationMessage.Topic;
            var rawPayload = Encoding.UTF8.GetString(args.ApplicationMessage.Payload);
            var currentDbName = Utility.Instance.SolveNorettings.DBName;
            var currentTicketId = Utility.Instance.GetTicketID();
            var topicSplit = args.ApplicationMessage.Topic.Split('/').ToList();
            // The device id is segment 3, so the topic needs at least four segments.
            var deviceId = topicSplit[3];

            if (deviceId.Equals(currentTicketId))
            {
                return Task.CompletedTask;
            }

            switch (topic)
            {
                // "all_queues_request" is tested before "all_queues", because the first contains
                // the second.
                case var s when s.Contains("update_status_request"):
                    var displayStatus = JsonConvert.DeserializeObject<MQTTQueueDisplay>(rawPayload, serializerSettings);
                    _ea.GetEvent<MQTTQueueDisplayUpdateEvent>().Publish(displayStatus);
                    break;
                case var s when s.Contains("all_queues_request"):
                    _ea.GetEvent<MQTTQueueDisplayPublishEvent>().Publish();
                    break;
                case var s when s.Contains("all_queues"):
                    var allQueuesStatus = JsonConvert.DeserializeObject<QueueDisplayData>(rawPayload, serializerSettings);
                    _ea.GetEvent<MQTTQueueDisplayAllQueuesUpdateEvent>().Publish(allQueuesStatus);
                    break;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Splits parent traffic by topic family: new restaurant scheme, kitchen displays, queue
        /// displays, and everything else as the older scheme. The restaurant branch is async void
        /// and not awaited, so it may still run after this returns.
        /// </summary>
        private async Task HandleMQTTParentMode(MqttApplicationMessageReceivedEventArgs args)
        {
            var topic = args.ApplicationMessage.Topic;
            var rawPayload = Encoding.UTF8.GetString(args.ApplicationMessage.Payload);
            var currentDbName = Utility.Instance.SolveNorettings.DBName;
            var currentTicketId = Utility.Instance.GetTicketID();

            //restaurant control
            if (topic.Contains("oblarex/v1/restaurant"))
            {
                HandleTopicForRestaurantMode(args);
            }
            //kitchen display control
            else if (topic.Contains("oblarex/kitchen"))
            {
                await HandleTopicForKitchenMode(args);
            }
            //Queue display
            else if (topic.Contains("oblarex/v1/queue_display"))
            {
                await HandleTopicForQueueDisplay(args);
            }
            //for old version
            else
            {
                await HandleTopicForRestaurantOldMode(args);
            }
        }

        /// <summary>
        /// Handles replies for a child device. A reply whose payload equals the pending transaction
        /// id completes that request; payment "new" replies carry a response object instead. Other
        /// topics publish summaries, totals, table settings, test broadcasts or queue data. Numeric
        /// topics use int.Parse, so a non-numeric payload throws to the caller.
        /// </summary>
        public Task HandleMQTTChildMode(MqttApplicationMessageReceivedEventArgs args, string mode = "private")
        {
            var currentTicketId = Utility.Instance.GetTicketID();
            var currentTransactionId = Utility.Instance.GetTransactionID();
            var rawPayload = Encoding.UTF8.GetString(args.ApplicationMessage.Payload);
            try
            {
                // The raw payload is JSON-escaped so it stays on one log line.
                LogMQTTInfo("Received => " + JsonConvert.SerializeObject(rawPayload) + "\n");
            }
            catch (Exception)
            {
            }

            var topic = args.ApplicationMessage.Topic;
            if (mode.Equals("public"))
            {
                var currentDbName = Utility.Instance.SolveNorettings.DBName;
                // Strips the database prefix just as the kitchen handler does.
                topic = topic.Replace("pp_restaurant/" + currentDbName + "/", "");
            }

            if (topic.Contains("create/order/response") || topic.Contains("update/order/response") || topic.Contains("update/order/all/response") ||
                topic.Contains("remove/table/response") || topic.Contains("manage/table/response") || topic.Contains("merge/all/response") || topic.Contains("move/all/response") ||
                topic.Contains("move/split/response") || topic.Contains("payment/all/response") || topic.Contains("payment/all/new/response") || topic.Contains("payment/split/response") || topic.Contains("payment/split/new/response") ||
                topic.Contains("print/kitchen/response") || topic.Contains("print/invoice/response") || topic.Contains("print/invoice/split/response") ||
                topic.Contains("status/priority/response") || topic.Contains("status/wait_payment/response") || topic.Contains("status/check_bill/response") ||
                topic.Contains("status/action/response") || topic.Contains("status/issue/response"))
            {
                // A bare transaction id as payload marks the request done.
                if (currentTransactionId.Equals(rawPayload))
                {
                    // Plain payment replies keep the transaction id, so a following "new" payment
                    // reply can still be matched to it.
                    if (!topic.Contains("payment/all/response") && !topic.Contains("payment/split/response"))
                    {
                        Utility.Instance.ClearTransactionID();
                    }
                    _ea.GetEvent<MQTTClientRequestDoneEvent>().Publish((topic: topic, null));
                }
                else if (topic.Contains("payment/all/new/response") || topic.Contains("payment/split/new/response"))
                {
                    // The "new" payment replies are completed only when the transaction id inside
                    // the response matches; the id is then cleared.
                    var response = Utility.Instance.DeserializeObject<MQTTPaymentResponse>(rawPayload);
                    if (response != null && response.transaction_id.Equals(currentTransactionId))
                    {
                        Utility.Instance.ClearTransactionID();
                        _ea.GetEvent<MQTTClientRequestDoneEvent>().Publish((topic: topic, response));
                    }
                }
            }
            else if (topic.Contains("get/queue/receipt/response"))
            {
                _ea.GetEvent<MQTTQueueReceiptResponseEvent>().Publish(int.Parse(rawPayload));
            }
            else if (topic.Contains("get/queue/pausesale/response"))
            {
                _ea.GetEvent<MQTTQueuePauseSaleResponseEvent>().Publish(int.Parse(rawPayload));
            }
            else if (topic.Contains("get/order/response"))
            {
                var data = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleMQTT>>(rawPayload, serializerSettings);
                _ea.GetEvent<MQTTGetOrderResponseEvent>().Publish(data);
            }
            else if (topic.Contains("summary/response"))
            {
                var response = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleForSummaryTopic>>(rawPayload, serializerSettings);
                _ea.GetEvent<MQTTSummaryByDeviceResponseEvent>().Publish(response);
            }
            else if (topic.Contains("summary/total"))
            {
                // The total is sent as a bare integer.
                _ea.GetEvent<MQTTTotalResponseEvent>().Publish(int.Parse(rawPayload));
            }
            else if (topic.Contains("summary/realtime"))
            {
                var response = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSaleForSummaryTopic>>(rawPayload, serializerSettings);
                _ea.GetEvent<MQTTSummaryRealtimeResponseEvent>().Publish(response);
            }
            else if (topic.Contains("table/all"))
            {
                // A table settings broadcast also publishes "UpdateSettings" so listeners refresh
                // their settings.
                var response = JsonConvert.DeserializeObject<InfoResponseMQTTSettings>(rawPayload, serializerSettings);
                _ea.GetEvent<MQTTReceiveSettingTableAllForDashboardSentEvent>().Publish(response);
                _ea.GetEvent<MQTTPrivateConnectedStatusSentEvent>().Publish("UpdateSettings");
            }
            else if (topic.Contains("table/active") || topic.Contains("order/stock"))
            {
                //ignore now.
            }
            else if (topic.Contains("restaurant/" + currentTicketId + "/test_broadcast") || topic.Contains("restaurant/test_broadcast"))
            {
                _ea.GetEvent<MQTTTestBroadcastSentEvent>().Publish(rawPayload);
            }
            else if (topic.Contains("oblarex/v1/queue_display") && topic.Contains("queue_display/all_queues"))
            {
                var displayStatuses = JsonConvert.DeserializeObject<QueueDisplayData>(rawPayload, serializerSettings);
                _ea.GetEvent<MQTTQueueDisplayAllQueuesUpdateEvent>().Publish(displayStatuses);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Fire-and-forget wrapper: the caller does not wait, and a faulted publish is logged by
        /// the continuation. retain defaults to true, so the broker keeps the last message on each
        /// topic for new subscribers.
        /// </summary>
        public void PublishMessage<T>(string topic, T rawPayload,
                                 MqttQualityOfServiceLevel qos = MqttQualityOfServiceLevel.ExactlyOnce,
                                 bool retain = true,
                                 bool ignoreAlert = true)
        {
            PublishMessageAsync(topic, rawPayload, qos, retain, ignoreAlert)
                .ContinueWith(
                    t => _logError.Error(t.Exception, "PublishMessageAsync failed"),
                    TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Sends only while connected and when the payload is not null. Strings are sent as they
        /// are, and other values as JSON; for example a string "3" goes out as 3, while an int 3 is
        /// serialized to "3".
        /// </summary>
        private async Task PublishMessageAsync<T>(string topic, T rawPayload,
                                 MqttQualityOfServiceLevel qos,
                                 bool retain,
                                 bool ignoreAlert)
        {
            try
            {
                if (_mqttPrivateClient != null && _mqttPrivateClient.IsConnected && rawPayload != null)
                {
                    var payload = rawPayload.GetType().Name.Equals("String") ? (rawPayload as string) : JsonConvert.SerializeObject(rawPayload);
                    MqttQualityOfServiceLevel _qos = qos;
                    try
                    {
                        // The configured restQos overrides the qos argument: 0, 1 and 2 map to the
                        // three levels. Any other value, or an error reading the configuration,
                        // keeps the argument.
                        var selectedQos = Utility.Instance.GetPrinterTechnicalConfiguration().restQos;
                        switch (selectedQos)
                        {
                            case 0: _qos = MqttQualityOfServiceLevel.AtMostOnce; break;
                            case 1: _qos = MqttQualityOfServiceLevel.AtLeastOnce; break;
                            case 2: _qos = MqttQualityOfServiceLevel.ExactlyOnce; break;
                        }
                    }
                    catch (Exception) { }

                    var message = new MqttApplicationMessageBuilder()
                            .WithTopic(topic)
                            .WithPayload(payload)
                            .WithQualityOfServiceLevel(_qos)
                            .WithRetainFlag(retain)
                            .Build();

                    // EnqueueAsync hands the message to the managed client's queue, so it may be
                    // sent after this method returns.
                    await _mqttPrivateClient.EnqueueAsync(message);

                    var updatedFixedTopic = FixTopicWidth(topic, "");
                    LogMQTTSending(topic, JsonConvert.SerializeObject(new { topic = updatedFixedTopic, Payload = payload, qos = _qos, retain = retain }));

                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// True when the text contains any digit character; null or empty text gives false.
        /// </summary>
        private bool isContainNumber(string msg)
        {
            if (String.IsNullOrEmpty(msg))
            {
                return false;
            }
            foreach (char c in msg)
            {
                if (Char.IsDigit(c))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// When the configuration enables it, posts a log line as {"content": ...} JSON. The call
        /// blocks on .Result for up to 5 seconds per line, and every failure is ignored.
        /// </summary>
        private void SendLogToServer(string content)
        {
            try
            {
                if (!Utility.Instance.GetPrinterTechnicalConfiguration().enableLogToPOSPOSX) return;
                using (HttpClient httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(5);
                    var requestData = new Dictionary<string, string>
                    {
                        { "content", content }
                    };
                    var jsonContent = JsonConvert.SerializeObject(requestData);
                    var stringContent = new StringContent(jsonContent, Encoding.UTF8, "application/json");
                    var response = httpClient.PostAsync("http://log-collector.example:4444/log", stringContent).Result;
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Drops the "oblarex/v1/restaurant/" and "oblarex/" prefixes, then pads to 100 characters;
        /// for example "oblarex/v1/restaurant/C1/5/get/order/request" becomes
        /// "C1/5/get/order/request" plus spaces. When the shortened text is longer than 100, the
        /// first 100 minus the tailing length characters of the full topic are returned with
        /// tailing appended.
        /// </summary>
        private string FixTopicWidth(string topic, string tailing)
        {
            int width = 100;
            var fixedTopic = topic.Replace("oblarex/v1/restaurant/", "").Replace("oblarex/", "");
            if (fixedTopic.Length > width)
            {
                int restWidth = width - tailing.Length;
                if (restWidth < 0)
                {
                    restWidth = 0;
                }

                return topic.Substring(0, restWidth) + tailing;
            }
            return fixedTopic.PadRight(width);
        }

        /// <summary>
        /// Writes a receive line tagged with the first four characters of the client id, so the id
        /// must have at least four.
        /// </summary>
        private void LogMQTTReceived(string clientId, string msg)
        {
            if (_logMQTT != null)
            {
                var logLine = "  Recv " + clientId.Substring(0, 4) + ": " + msg;
                _logMQTT.Information(logLine);
                SendLogToServer(logLine);
            }
        }

        /// <summary>
        /// Tags each send line with the four characters after the restaurant prefix when they
        /// contain a digit, otherwise "(**)". For example "oblarex/v1/restaurant/12/..." gives the
        /// tag "12/." and "oblarex/v1/restaurant/summary/total" gives "(**)".
        /// </summary>
        private void LogMQTTSending(string topic, string msg)
        {
            if (_logMQTT != null)
            {
                var restTopic = "oblarex/v1/restaurant/";
                int restLen = restTopic.Length;
                var tableNo = topic.Contains(restTopic) ? topic.Substring(restLen, 4) : "(**)";
                var logLine = "";
                if (isContainNumber(tableNo))
                {
                    logLine = "  Send " + tableNo + ": " + msg;
                }
                else
                {
                    logLine = "  Send (**): " + msg;
                }
                _logMQTT.Information(logLine);
                SendLogToServer(logLine);
            }
        }

        /// <summary>
        /// Writes a free-form line to the traffic log and the optional server log, but only when
        /// the traffic log exists.
        /// </summary>
        private void LogMQTTInfo(string msg)
        {
            if (_logMQTT != null)
            {
                _logMQTT.Information(msg);
                SendLogToServer(msg);
            }
        }

        #endregion
    }
}
