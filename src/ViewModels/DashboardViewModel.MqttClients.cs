/*
 * Links the dashboard to two MQTT connections: a restaurant client for multi-terminal sync within
 * one store, and an OBLAREX client for notifications, payment-gateway updates, monitor requests,
 * notices and SOLVENORhow show links. Each client has a start and stop pair that attach and detach
 * its event handlers, and its own subscribe and unsubscribe pairs that build topic lists from
 * SolveNorettings.DBName and the terminal's ticket ID. Received messages are routed by substring
 * checks on the topic and handed to _restaurantService or published as Prism events through _ea.
 * When a main terminal sees a check/parent/response from another ticket, it demotes itself to
 * secondary through ChangeParentToClientMode and resubscribes.
 */
using LibVLCSharp.Shared;
using MQTTnet.Client;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Formatter;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Properties;
using solbeto.Services;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public partial class DashboardViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Handles the restaurant client's disconnect event. The whole body sits in a catch-all, so
        /// it always returns a completed task even if building or sending the notice fails.
        /// </summary>
        private Task _mqttRestaurantClient_DisconnectedAsync(MqttClientDisconnectedEventArgs arg)
        {
            try
            {
                // Clears the shared connected flag before the status events, so listeners reacting
                // to "Disconnected" already read false from Utility.Instance.
                Utility.Instance.isMqttOBLAREXConected = false;
                _ea.GetEvent<MQTTConnectedStatusSentEvent>().Publish("Disconnected");
                _ea.GetEvent<MQTTPrivateConnectedStatusSentEvent>().Publish("Disconnected");

                // Reason and ReasonString come from the disconnect packet. Exception is null for a
                // clean disconnect, which the ?. turns into an empty "Ex:" part.
                var message = $"Disconnected host: e-menu, Reason string: {arg.ReasonString}, Reason: {arg.Reason}, Ex: {arg.Exception?.Message}";

                // The extra notice goes out only in debug mode. The package name part is left
                // empty when either PackageBalance or its main_package is null.
                if (Utility.Instance.isDebugMode)
                {
                    var packageBalance = Utility.Instance.PackageBalance;
                    var packgeName = packageBalance == null || packageBalance.main_package == null ? "" : "(" + packageBalance.main_package.package.name + ")";
                    var text = $"{message}" + "\nร้าน " + ShopSetting.name + packgeName + "\nจาก OBLAREX-Windows v" + Version;

                    Utility.Instance.NotifyTelegramValneLix(text, TelegramChannel.OBLAREX_RESTAURANT);
                }

                // Logged at error level on every disconnect, whether or not debug mode is on.
                _logError.Error(arg.Exception, message);
            }
            catch (Exception) { }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Routes restaurant-broker messages by topic substring. Nothing is handled unless the
        /// topic contains "pp_restaurant" and the terminal is in main or secondary mode. Any
        /// exception is logged, shown in a dialog, and returned as a faulted task rather than
        /// thrown.
        /// </summary>
        private Task _mqttRestaurantClient_ApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs args)
        {
            try
            {
                var topicName = args.ApplicationMessage.Topic;
                // A message with no payload is dropped before decoding, so each branch below can
                // assume a UTF-8 string.
                if (args.ApplicationMessage.Payload == null) return Task.CompletedTask;
                var message = System.Text.Encoding.UTF8.GetString(args.ApplicationMessage.Payload);

                var dbName = SolveNorettings.DBName;
                var ticketId = Utility.Instance.GetTicketID();

                if (topicName.Contains($"pp_restaurant"))
                {
                    // Main mode subscribes to the whole store prefix, so it also receives traffic
                    // meant for secondary terminals. The two filters below drop those topics
                    // before any handler sees them.
                    if (SolveNorettings.isMQTTPOSPOSParentMode)
                    {
                        // Drops every "response" topic except "check/parent/response", which must
                        // get through to the demotion logic below. Example:
                        // ".../restaurant/T9/order/response" is ignored, but
                        // ".../restaurant/check/parent/response" continues.
                        if (topicName.Contains("summary/print/queue")
                            || topicName.Contains("summary/realtime")
                            || topicName.Contains("summary/total")
                            || (topicName.Contains("response") && !topicName.Contains("check/parent/response"))
                            || topicName.Contains("test_broadcast")) return Task.CompletedTask;

                        // Table lists and the full order list are dropped here as well. Main mode
                        // receives them only through its wildcard subscription.
                        if (topicName.Contains("table/all")
                            || topicName.Contains("table/active")
                            || topicName.Contains("oblarex/order/all")) return Task.CompletedTask;

                        // The parent-check handshake comes first. A terminal entering main mode
                        // that finds another main already running ends up in secondary mode.
                        if (topicName.Contains($"oblarex/v1/restaurant"))
                        {
                            // Another terminal is asking whether a main exists. This terminal
                            // replies with its own ticket ID on the response topic.
                            if (topicName.Contains("check/parent/request"))
                            {
                                var mqttItem = JsonConvert.DeserializeObject<MQTTRoot>(message, serializerSettings);
                                // A request carrying this terminal's own ticket ID is its own
                                // message echoed back by the broker, so no reply is sent. Example:
                                // local ticket "T9" ignores a request with ticket_id "T9" but
                                // answers one with "T2". A null ticket_id throws here and reaches
                                // the catch block.
                                if (mqttItem.ticket_id.Equals(ticketId)) return Task.CompletedTask;

                                // The reply carries only ticket_id. The other terminal compares it
                                // against its own ticket ID in the response branch.
                                OnMQTTPOSPOSRestaurantPublish($"oblarex/v1/restaurant/check/parent/response", new
                                {
                                    ticket_id = ticketId
                                });
                            }
                            else if (topicName.Contains("check/parent/response"))
                            {
                                // Same echo check as for the request. Without it, a main terminal
                                // would demote itself on its own response.
                                var mqttItem = JsonConvert.DeserializeObject<MQTTRoot>(message, serializerSettings);
                                if (mqttItem.ticket_id.Equals(ticketId)) return Task.CompletedTask;

                                // Called without await. The handler returns while the demotion
                                // (dialog, unsubscribe, restart, resubscribe, database write)
                                // continues, and exceptions thrown inside that task do not reach
                                // the catch below.
                                ChangeParentToClientMode();
                            }
                            else
                            {
                                // Every other "oblarex/v1/restaurant" topic that passed the
                                // filters is handed to the restaurant service with the raw event
                                // args.
                                _restaurantService.HandleTopicForRestaurantMode(args);
                            }
                        }
                        else if (topicName.Contains($"oblarex/kitchen"))
                        {
                            // Kitchen topics under the store prefix go to the kitchen-mode
                            // handler. This only runs in main mode, because secondary mode never
                            // subscribes to them.
                            _restaurantService.HandleTopicForKitchenMode(args);
                        }
                    }
                    else if (SolveNorettings.isMQTTPOSPOSChildMode)
                    {
                        // Secondary mode applies no topic filters here. Everything under its
                        // narrower subscription list goes to the child-mode handler.
                        _restaurantService.HandleMQTTChildMode(args);
                    }
                }

                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // The dialog call is not awaited, so the faulted task below is returned right away
                // while the dialog is still showing.
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// Demotes this terminal from main to secondary. The unsubscribe runs while the flags still
        /// say main mode, so it builds and removes the main-mode wildcard filter rather than the
        /// secondary-mode list. The subscribe runs after the flags say secondary mode, so it takes
        /// the secondary-mode list.
        /// </summary>
        private async Task ChangeParentToClientMode()
        {
            // The notice is not awaited, so the mode switch below starts at once while the dialog
            // is displayed.
            Utility.Instance.ShowAlertDialogWithForegroundAsync("", "มีเครื่องหลักกำลังใช้งานอยู่ เครื่องนี้จะถูกปรับให้เป็นเครื่องลูกทันที", "", "RootDialogHost");
            // This is an async void call, so it returns at its first await. The stop below may
            // begin before the broker has confirmed the unsubscribe.
            OnMQTTRestaurantUnSubscribeAsync();
            // Stopping detaches every restaurant handler, so no further messages reach the routing
            // method until the client is started again.
            await OnStopMQTTRestaurantClient();
            // Restarts the restaurant client. The mode flags are only changed after this call.
            OnStartMQTTRestaurantClient();
            SolveNorettings.isMQTTPOSPOSChildMode = true;
            SolveNorettings.isMQTTPOSPOSParentMode = false;
            SolveNorettings.isEnableMQTTPrivate = false;
            SolveNorettings.isMQTTPrivateParentMode = false;
            SolveNorettings.isMQTTPrivateChildMode = false;
            // Stores the updated settings object on Utility.Instance, so code that reads the mode
            // from the singleton sees secondary mode.
            Utility.Instance.SolveNorettings = SolveNorettings;
            OnMQTTRestaurantSubscribeAsync();
            // Writes the same five flag values through SQLiteHelper, so the stored settings match
            // the in-memory ones after the switch.
            await SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object>()
            {
                { "isMQTTPOSPOSChildMode", true },
                { "isMQTTPOSPOSParentMode", false },
                { "isEnableMQTTPrivate", false },
                { "isMQTTPrivateParentMode", false },
                { "isMQTTPrivateChildMode", false },
            });
            // "UpdateSettings" on this event lets listeners reload the mode flags once they are
            // both in memory and stored.
            _ea.GetEvent<MQTTPrivateConnectedStatusSentEvent>().Publish("UpdateSettings");
        }

        /// <summary>
        /// Stops the restaurant client only when it exists and is started. Otherwise the call does
        /// nothing, and the started flag is left as it was.
        /// </summary>
        private async Task OnStopMQTTRestaurantClient()
        {
            try
            {
                // Clears the shared started flag before the handlers are detached and StopAsync
                // runs.
                if (_mqttRestaurantClient != null && _mqttRestaurantClient.IsStarted)
                {
                    Utility.Instance.isMqttSOLVENORtarted = false;
                    // The handlers are removed before stopping because the start path adds them
                    // again. Without this, a stop/start cycle would attach a second copy, and
                    // every event would be handled twice.
                    _mqttRestaurantClient.ConnectedAsync -= _mqttRestaurantClient_ConnectedAsync;
                    _mqttRestaurantClient.ConnectingFailedAsync -= _mqttRestaurantClient_ConnectingFailedAsync;
                    _mqttRestaurantClient.SynchronizingSubscriptionsFailedAsync -= _mqttRestaurantClient_SynchronizingSubscriptionsFailedAsync;
                    _mqttRestaurantClient.DisconnectedAsync -= _mqttRestaurantClient_DisconnectedAsync;
                    _mqttRestaurantClient.ApplicationMessageReceivedAsync -= _mqttRestaurantClient_ApplicationMessageReceivedAsync;
                    // A failure here is logged and shown in an awaited dialog, so the caller's
                    // await finishes only after the dialog completes.
                    await _mqttRestaurantClient.StopAsync();
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST, null);
            }
        }

        /// <summary>
        /// Rebuilds the restaurant subscription for the current mode. After subscribing, it marks
        /// the connection as up and, in main mode, pushes the pause-sale state and the settings
        /// sync to the other terminals.
        /// </summary>
        private async void OnMQTTRestaurantSubscribeAsync()
        {
            try
            {
                // Not awaited, and it also needs a connected client. The old filters are computed
                // from the flags as they are at this moment, so a mode change must come after this
                // call to remove the right topics.
                OnMQTTRestaurantUnSubscribeAsync();

                var dbName = SolveNorettings.DBName;
                // With no database name no topic can be formed. The method returns before
                // subscribing, and no "Connected" status is published.
                if (String.IsNullOrWhiteSpace(dbName)) return;

                // The ticket ID scopes the secondary-mode subtree, so each secondary terminal
                // receives only its own ticket's messages.
                var ticketId = Utility.Instance.GetTicketID();
                var listTopicFilter = new List<MqttTopicFilter>();

                // With OBLAREX mode disabled the list stays empty. SubscribeAsync is still called
                // and the status is still published as Connected.
                if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    if (SolveNorettings.isMQTTPOSPOSParentMode)
                    {
                        // Main mode takes everything under the store prefix. Secondary mode takes
                        // only summaries, its own ticket subtree, the table lists, stock and test
                        // broadcasts. Example: dbName "shop1" and ticket "T9" give
                        // "pp_restaurant/shop1/oblarex/v1/restaurant/T9/#".
                        var fullTopicName = $"pp_restaurant/{dbName}/#";
                        listTopicFilter.Add(new MqttTopicFilter { Topic = fullTopicName, QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce });
                    }
                    else
                    {
                        var fullTopicName = $"pp_restaurant/{dbName}/oblarex/v1/restaurant";
                        listTopicFilter.Add(new MqttTopicFilter { Topic = fullTopicName + "/summary/#", QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce });
                        listTopicFilter.Add(new MqttTopicFilter { Topic = fullTopicName + "/" + ticketId + "/#", QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce });
                        listTopicFilter.Add(new MqttTopicFilter { Topic = fullTopicName + "/table/all", QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce });
                        listTopicFilter.Add(new MqttTopicFilter { Topic = fullTopicName + "/table/active", QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce });
                        listTopicFilter.Add(new MqttTopicFilter { Topic = fullTopicName + "/order/stock", QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce });
                        listTopicFilter.Add(new MqttTopicFilter { Topic = fullTopicName + "/test_broadcast", QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce });
                    }
                }

                // Every filter requests QoS 2 (exactly once). An empty list still reaches
                // SubscribeAsync when OBLAREX mode is off.
                await _mqttRestaurantClient.SubscribeAsync(listTopicFilter);

                // These are set only after SubscribeAsync returns without throwing. A failed
                // subscribe leaves the flag and status unchanged and goes to the catch block.
                Utility.Instance.isMqttOBLAREXConected = true;
                _ea.GetEvent<MQTTConnectedStatusSentEvent>().Publish("Connected");
                _ea.GetEvent<MQTTPrivateConnectedStatusSentEvent>().Publish("Connected");

                // Only a main terminal in OBLAREX mode broadcasts its state after subscribing.
                // Secondary terminals receive that state through the summary and stock topics.
                if (SolveNorettings.isEnableMQTTPOSPOS && SolveNorettings.isMQTTPOSPOSParentMode)
                {
                    MQTTPublishPauseSaleAll();
                    OnMQTTPOSPOSPublishTopicSyncSettings(null);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Mirrors the subscribe method's topic list so the same strings can be removed. It does
        /// nothing when the client is null or not connected, and then no "Stop" status is
        /// published.
        /// </summary>
        private async void OnMQTTRestaurantUnSubscribeAsync()
        {
            if (_mqttRestaurantClient != null && _mqttRestaurantClient.IsConnected)
            {
                try
                {
                    var dbName = SolveNorettings.DBName;
                    var ticketId = Utility.Instance.GetTicketID();

                    // Plain strings are enough here, because unsubscribing takes topics without
                    // QoS.
                    var listTopicFilter = new List<string>();

                    // With OBLAREX mode off the list stays empty, but UnsubscribeAsync and the
                    // "Stop" publish still run.
                    if (SolveNorettings.isEnableMQTTPOSPOS)
                    {
                        if (SolveNorettings.isMQTTPOSPOSParentMode)
                        {
                            var fullTopicName = $"pp_restaurant/{dbName}/#";
                            listTopicFilter.Add(fullTopicName);
                        } else
                        {
                            var fullTopicName = $"pp_restaurant/{dbName}/oblarex/v1/restaurant";
                            listTopicFilter.Add(fullTopicName + "/summary/#");
                            listTopicFilter.Add(fullTopicName + "/" + ticketId + "/#");
                            listTopicFilter.Add(fullTopicName + "/table/all");
                            listTopicFilter.Add(fullTopicName + "/table/active");
                            listTopicFilter.Add(fullTopicName + "/order/stock");
                            listTopicFilter.Add(fullTopicName + "/test_broadcast");
                        }
                    }

                    // Topics must match the subscribed filters exactly. Example: main mode with
                    // dbName "shop1" removes "pp_restaurant/shop1/#"; a secondary list would not
                    // match that.
                    await _mqttRestaurantClient.UnsubscribeAsync(listTopicFilter);
                    // "Stop" is published only after a successful unsubscribe. An exception skips
                    // it and shows the error dialog instead.
                    _ea.GetEvent<MQTTPrivateConnectedStatusSentEvent>().Publish("Stop");
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                    Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
                }
            }
        }

        /// <summary>
        /// Starts the OBLAREX managed client once. If the client is null or already started,
        /// nothing happens. Failures are only logged, with no dialog.
        /// </summary>
        private async void OnStartMQTTPOSPOSClient()
        {
            try
            {
                // The IsStarted check keeps a repeated call from attaching the handlers a second
                // time.
                if (_mqttOblaRexClient != null && !_mqttOblaRexClient.IsStarted)
                {
                    var mqttURI = Utility.Instance.GetMqttURL();
                    var mqttPORT = Utility.Instance.GetMqttPORT();
                    // The password is UTF-8 encoded because the credentials object takes the
                    // password as bytes.
                    var mqttCredential = new MqttClientCredentials(Settings.Default.MqttUsername, System.Text.Encoding.UTF8.GetBytes(Settings.Default.MqttPassword));
                    var mqttUrl = $"{mqttURI}:{mqttPORT}";
                    var mqttClientOptions = new MqttClientOptionsBuilder();

                    // WebSocket with TLS is used unless private connect is enabled and its TLS
                    // setting is off; only that case uses plain TCP. Example:
                    // isEnablePrivateConnect true and isUseTlsPrivateConnect false gives TCP, and
                    // any other combination gives WebSocket with TLS.
                    if (!SolveNorettings.isEnablePrivateConnect || Settings.Default.isUseTlsPrivateConnect)
                    {
                        // A fresh GUID client ID is generated on every start. Persistent sessions
                        // are keyed by client ID, so CleanSession(false) cannot resume a session
                        // from an earlier start.
                        mqttClientOptions.WithClientId(Guid.NewGuid().ToString());
                        mqttClientOptions.WithWebSocketServer(mqttUrl);
                        mqttClientOptions.WithCredentials(mqttCredential);
                        mqttClientOptions.WithProtocolVersion(MqttProtocolVersion.V311);
                        // A 5-second keep-alive means a silent broker link is noticed within a few
                        // seconds, which then triggers the disconnect handler.
                        mqttClientOptions.WithCleanSession(false);
                        mqttClientOptions.WithKeepAlivePeriod(TimeSpan.FromSeconds(5));
                        mqttClientOptions.WithTls();
                    }
                    else
                    {
                        mqttClientOptions.WithClientId(Guid.NewGuid().ToString());
                        // The port string is parsed here only for TCP. A non-numeric value throws
                        // FormatException, which the catch block only logs.
                        mqttClientOptions.WithTcpServer(mqttURI, int.Parse(mqttPORT));
                        mqttClientOptions.WithCredentials(mqttCredential);
                        mqttClientOptions.WithProtocolVersion(MqttProtocolVersion.V311);
                        mqttClientOptions.WithCleanSession(false);
                        mqttClientOptions.WithKeepAlivePeriod(TimeSpan.FromSeconds(5));
                    }

                    // Handlers are attached before StartAsync so the first connect event is not
                    // missed. The stop method removes exactly these five.
                    _mqttOblaRexClient.ConnectedAsync += _mqttOblaRexClient_ConnectedAsync;
                    _mqttOblaRexClient.ConnectingFailedAsync += _mqttOblaRexClient_ConnectingFailedAsync;
                    _mqttOblaRexClient.SynchronizingSubscriptionsFailedAsync += _mqttOblaRexClient_SynchronizingSubscriptionsFailedAsync;
                    _mqttOblaRexClient.DisconnectedAsync += _mqttOblaRexClient_DisconnectedAsync;
                    _mqttOblaRexClient.ApplicationMessageReceivedAsync += _mqttOblaRexClient_ApplicationMessageReceivedAsync;

                    // The managed client connects and reconnects in the background. Each
                    // successful connection fires ConnectedAsync, which subscribes again.
                    await _mqttOblaRexClient.StartAsync(new ManagedMqttClientOptions
                    {
                        ClientOptions = mqttClientOptions.Build()
                    });
                }
            }
            catch (Exception ex)
            {
                // Only logged. Unlike the other failure paths in this file, no alert dialog is
                // shown here.
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Runs on every successful connection, including automatic reconnects, and subscribes to
        /// the store's notification, notice, payment-gateway and monitor topics with QoS 2.
        /// </summary>
        private async Task _mqttOblaRexClient_ConnectedAsync(MqttClientConnectedEventArgs arg)
        {
            try
            {
                var dbName = SolveNorettings.DBName;
                var ticketId = Utility.Instance.GetTicketID();

                // With dbName "shop1" these give "oblarex/noti/shop1/#",
                // "oblarex/notice/shop1/broadcast" and so on. The plain broadcast topic is shared
                // by all stores.
                var posNotificationTopicFilter = $"oblarex/noti/{dbName}/#";
                var broadcastTopicFilter = $"oblarex/notice/broadcast";
                var broadcastStoreTopicFilter = $"oblarex/notice/{dbName}/broadcast";
                var posPaymentGatewayTopicFilter = $"oblarex/payment-gateway/{dbName}/#";
                var posMonitorTopicFilter = $"oblarex/monitor/{dbName}/#";

                var listTopicFilter = new List<MqttTopicFilter> {
                    new MqttTopicFilter { Topic = posNotificationTopicFilter, QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce },
                    new MqttTopicFilter { Topic = broadcastTopicFilter, QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce },
                    new MqttTopicFilter { Topic = broadcastStoreTopicFilter, QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce },
                    new MqttTopicFilter { Topic = posPaymentGatewayTopicFilter, QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce },
                    new MqttTopicFilter { Topic = posMonitorTopicFilter, QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce }
                };

                // If this throws, the nested connect notice below is skipped, and the outer catch
                // logs the error and shows a dialog.
                await _mqttOblaRexClient.SubscribeAsync(listTopicFilter);

                try
                {
                    // The notice is wrapped in its own catch-all, so a failure to build or send it
                    // does not report the successful subscribe as an error.
                    var message = $"Connected host: oblarex";
                    var packageBalance = Utility.Instance.PackageBalance;
                    var packgeName = packageBalance == null || packageBalance.main_package == null ? "" : "(" + packageBalance.main_package.package.name + ")";
                    var text = $"{message}" + "\nร้าน " + ShopSetting.name + packgeName + "\nจาก OBLAREX-Windows v" + Version;

                    if (Utility.Instance.isDebugMode)
                    {
                        Utility.Instance.NotifyTelegramValneLix(text, TelegramChannel.OBLAREX_RESTAURANT);
                    }

                    // Every connection is written to the log at error level, whether or not debug
                    // mode is on.
                    _logError.Error(message);
                }
                catch (Exception) { }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Logs a failed connection attempt. arg.Exception is dereferenced without a null check,
        /// and a null there ends in the catch-all, so nothing is logged.
        /// </summary>
        private Task _mqttOblaRexClient_ConnectingFailedAsync(ConnectingFailedEventArgs arg)
        {
            try
            {
                // Only the exception message goes into the text. The full exception is passed to
                // the logger separately below.
                var message = $"Connecting failed host: oblarex, Ex: " + arg.Exception.Message;
                var packageBalance = Utility.Instance.PackageBalance;
                var packgeName = packageBalance == null || packageBalance.main_package == null ? "" : "(" + packageBalance.main_package.package.name + ")";
                var text = $"{message}" + "\nร้าน " + ShopSetting.name + packgeName + "\nจาก OBLAREX-Windows v" + Version;

                if (Utility.Instance.isDebugMode)
                {
                    Utility.Instance.NotifyTelegramValneLix(text, TelegramChannel.OBLAREX_RESTAURANT);
                }

                _logError.Error(arg.Exception, message);
            }
            catch (Exception) { }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds the state text from EventArgs.ToString(), which returns the type name unless the
        /// argument type overrides it. This handler is not among the five the start method
        /// attaches.
        /// </summary>
        private Task _mqttOblaRexClient_ConnectionStateChangedAsync(EventArgs arg)
        {
            try
            {
                var message = $"Connection state changed host: oblarex, State: {arg}";
                var packageBalance = Utility.Instance.PackageBalance;
                var packgeName = packageBalance == null || packageBalance.main_package == null ? "" : "(" + packageBalance.main_package.package.name + ")";
                var text = $"{message}" + "\nร้าน " + ShopSetting.name + packgeName + "\nจาก OBLAREX-Windows v" + Version;

                if (Utility.Instance.isDebugMode)
                {
                    Utility.Instance.NotifyTelegramValneLix(text, TelegramChannel.OBLAREX_RESTAURANT);
                }

                _logError.Error(message);
            }
            catch (Exception) { }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Fires when the managed client fails to apply its queued subscriptions to the broker. As
        /// in the other failure handlers, a null Exception drops into the catch-all.
        /// </summary>
        private Task _mqttOblaRexClient_SynchronizingSubscriptionsFailedAsync(ManagedProcessFailedEventArgs arg)
        {
            try
            {
                var message = $"Synchronizing subscriptions failed host: oblarex, Ex: " + arg.Exception.Message;
                var packageBalance = Utility.Instance.PackageBalance;
                var packgeName = packageBalance == null || packageBalance.main_package == null ? "" : "(" + packageBalance.main_package.package.name + ")";
                var text = $"{message}" + "\nร้าน " + ShopSetting.name + packgeName + "\nจาก OBLAREX-Windows v" + Version;

                if (Utility.Instance.isDebugMode)
                {
                    Utility.Instance.NotifyTelegramValneLix(text, TelegramChannel.OBLAREX_RESTAURANT);
                }

                _logError.Error(arg.Exception, message);
            }
            catch (Exception) { }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Only logs and notifies. No connection flag or status event changes here, unlike the
        /// restaurant disconnect handler.
        /// </summary>
        private Task _mqttOblaRexClient_DisconnectedAsync(MqttClientDisconnectedEventArgs arg)
        {
            try
            {
                var message = $"Disconnected host: oblarex, Reason string: {arg.ReasonString} Reason: {arg.Reason}, Ex: {arg.Exception?.Message}";
                var packageBalance = Utility.Instance.PackageBalance;
                var packgeName = packageBalance == null || packageBalance.main_package == null ? "" : "(" + packageBalance.main_package.package.name + ")";
                var text = $"{message}" + "\nร้าน " + ShopSetting.name + packgeName + "\nจาก OBLAREX-Windows v" + Version;

                if (Utility.Instance.isDebugMode)
                {
                    Utility.Instance.NotifyTelegramValneLix(text, TelegramChannel.OBLAREX_RESTAURANT);
                }

                _logError.Error(arg.Exception, message);
            }
            catch (Exception) { }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Dispatches OBLAREX messages in a fixed order: pp_show commands, notifications, the
        /// restaurant monitor, payment gateway, then notices. Topics matching none of these are
        /// ignored.
        /// </summary>
        private Task _mqttOblaRexClient_ApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs args)
        {
            try
            {
                var topicName = args.ApplicationMessage.Topic;
                // A payload-less message is skipped before decoding, so an empty retained message
                // cannot trigger a branch.
                if (args.ApplicationMessage.Payload == null) return Task.CompletedTask;
                var message = System.Text.Encoding.UTF8.GetString(args.ApplicationMessage.Payload);

                var dbName = SolveNorettings.DBName;
                var ticketId = Utility.Instance.GetTicketID();

                // pp_show topics arrive through the filter set by OnMQTTSOLVENORhowSubscribeAsync
                // and are dispatched on their last segment.
                if (topicName.Contains($"pp_show"))
                {
                    // Takes the text after the last '/'. Example: "pp_show/abc/show-init-pos"
                    // gives "show-init-pos"; a topic with no '/' gives the whole topic.
                    var topicSplit = topicName.Substring(topicName.LastIndexOf('/') + 1);
                    if (topicSplit.Equals("show-init-pos"))
                    {
                        // The show id is kept in memory and also passed to SetSOLVENORhowID before
                        // the initial activity is published.
                        Utility.Instance.SOLVENORhowId = message;
                        // The raw payload string is used as the show ID, without parsing.
                        Utility.Instance.SetSOLVENORhowID(message);
                        OnMQTTSOLVENORhowInitialActivity();
                        Utility.Instance.ShowToast($"Connected to SOLVENORhow Id: {message}", ToastMessageType.Success);
                        _ea.GetEvent<SOLVENORhowTypedToastMessageSentEvent>().Publish(new ToastMessage { Message = $"Connected to SOLVENORhow Id: {message}", Type = ToastMessageType.Success });
                        _ea.GetEvent<SOLVENORhowTestLinkPongActivitySentEvent>().Publish();
                    }
                    else if (topicSplit.Equals("react"))
                    {
                        _ea.GetEvent<SOLVENORhowMemberEnterReceiveEvent>().Publish(message);
                        Utility.Instance.ShowToast(message, ToastMessageType.Success);
                    }
                    else if (topicSplit.Equals("testLinkPing"))
                    {
                        _ea.GetEvent<SOLVENORhowTestLinkPongActivitySentEvent>().Publish();
                    }
                } 
                else if (topicName.Contains($"oblarex/noti/{dbName}"))
                {
                    // A payload that deserializes to null publishes nothing. Malformed JSON throws
                    // and is handled by the catch block.
                    var notificationMessage = JsonConvert.DeserializeObject<MQTTNotification>(message, serializerSettings);
                    if (notificationMessage != null)
                    {
                        // then publish x payload
                        _ea.GetEvent<MQTTOblaRexNotificationSentEvent>().Publish(notificationMessage);
                    }
                }
                else if (topicName.Contains($"oblarex/monitor/{dbName}/restaurant"))
                {
                    // Only monitor topics under "/restaurant" trigger a request. Other monitor
                    // subtopics match no later branch and are ignored.
                    _ea.GetEvent<MQTTMonitorRestaurantRequestEvent>().Publish();
                }
                else if (topicName.Contains($"oblarex/payment-gateway/{dbName}"))
                {
                    // Same null rule as for notifications: only a non-null object is published.
                    var paymentGateway = JsonConvert.DeserializeObject<MQTTPaymentGateway>(message, serializerSettings);
                    if (paymentGateway != null)
                    {
                        _ea.GetEvent<MQTTPaymentGatewaySentEvent>().Publish(paymentGateway);
                    }
                }
                else if (topicName.Contains($"oblarex/notice"))
                {
                    // Matches both the shared broadcast and the store broadcast. The
                    // "oblarex/noti/{dbName}" check above does not catch "oblarex/notice/..."
                    // because the text after "noti" differs.
                    _ea.GetEvent<MQTTNoticeShopeSentEvent>().Publish();
                }

                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // Logged, shown in a dialog without waiting, and returned as a faulted task.
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// The stop counterpart of OnStartMQTTPOSPOSClient. It removes the same five handlers
        /// before stopping, so a later start does not attach duplicates.
        /// </summary>
        private async Task OnStopMQTTPOSPOSClient()
        {
            try
            {
                if (_mqttOblaRexClient != null && _mqttOblaRexClient.IsStarted)
                {
                    // Detaching before StopAsync also keeps the disconnect and message handlers
                    // from running while the client shuts down.
                    _mqttOblaRexClient.ConnectedAsync -= _mqttOblaRexClient_ConnectedAsync;
                    _mqttOblaRexClient.ConnectingFailedAsync -= _mqttOblaRexClient_ConnectingFailedAsync;
                    _mqttOblaRexClient.SynchronizingSubscriptionsFailedAsync -= _mqttOblaRexClient_SynchronizingSubscriptionsFailedAsync;
                    _mqttOblaRexClient.DisconnectedAsync -= _mqttOblaRexClient_DisconnectedAsync;
                    _mqttOblaRexClient.ApplicationMessageReceivedAsync -= _mqttOblaRexClient_ApplicationMessageReceivedAsync;
                    await _mqttOblaRexClient.StopAsync();
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST, null);
            }
        }

        /// <summary>
        /// Subscribes to the SOLVENORhow subtree under SOLVENORhowBasedTopic at QoS 2. It does
        /// nothing when the OBLAREX client is null or not connected.
        /// </summary>
        private async void OnMQTTSOLVENORhowSubscribeAsync()
        {
            if (_mqttOblaRexClient != null && _mqttOblaRexClient.IsConnected)
            {
                try
                {
                    // Must match the string in OnMQTTSOLVENORhowUnSubscribeAsync exactly for the
                    // unsubscribe to remove it.
                    var fullTopicName = $"pp_show/{Utility.Instance.SOLVENORhowBasedTopic}/#";

                    var listTopicFilter = new List<MqttTopicFilter>{
                        new MqttTopicFilter { Topic = fullTopicName, QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce }
                    };

                    // Runs without being awaited by callers (async void), so they continue before
                    // the broker confirms the subscription.
                    await _mqttOblaRexClient.SubscribeAsync(listTopicFilter);
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                    Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
                }
            }
        }

        /// <summary>
        /// Removes the pp_show filter built from the current SOLVENORhowBasedTopic. If that value
        /// changed after subscribing, the string no longer matches the active filter.
        /// </summary>
        private async void OnMQTTSOLVENORhowUnSubscribeAsync()
        {
            try
            {
                var fullTopicName = $"pp_show/{Utility.Instance.SOLVENORhowBasedTopic}/#";

                // Unsubscribes by a single topic string. Any exception is logged and shown in a
                // dialog.
                await _mqttOblaRexClient.UnsubscribeAsync(fullTopicName);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
            }
        }
    }
}
