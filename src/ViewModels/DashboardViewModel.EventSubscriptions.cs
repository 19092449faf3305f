/*
 * Connects the dashboard view model to the Prism event aggregator so that events raised elsewhere
 * become settings reloads, UI refreshes or MQTT publishes. InitialEvents is the one entry point.
 * It registers each handler once per call and keeps no state of its own beyond the subscriptions.
 * Most MQTT handlers follow one pattern: check which broker mode is on, build a topic under the
 * "oblarex" prefix, and send the payload either through _restaurantService.PublishMessage in
 * private mode or through OnMQTTPOSPOSRestaurantPublish in the other mode. The last block routes
 * inbound MQTT events to receive handlers, three of them on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using solbeto.Helper;
using solbeto.Localization;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using SkiaSharp;
using System.Windows.Media;
using System.Drawing;
using solbeto.Events;
using solbeto.Views;
using System.Runtime.InteropServices;
using MQTTnet.Protocol;
using LibVLCSharp.Shared;
using System.Windows.Resources;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using Image = System.Drawing.Image;
#region Import Websocket Library of KitchenDisplay
using System.Net.WebSockets;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
#endregion

namespace solbeto.ViewModels
{
    public partial class DashboardViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Registers every subscription in one pass. Each Subscribe call and the += on
        /// LanguageChanged add a new handler rather than replacing one. If this method runs more
        /// than once, each event fires its handler once more for every extra call.
        /// </summary>
        private void InitialEvents()
        {
            // The async lambda compiles to an async void delegate. Publish returns to the
            // publisher at the first await, so the publisher can't see when the update ends or
            // whether it throws.
            _ea.GetEvent<CustomerDisplaySettingsSentEvent>().Subscribe(async () =>
            {
                await UpdateCustomerDisplaySettingsAsync();
            });

            // This event and ManagePauseSaleGroupSettingsSentEvent below both end in
            // UpdateShopSettingsAsync. A pause-sale group change therefore reloads the whole shop
            // settings.
            _ea.GetEvent<ShopSettingsSentEvent>().Subscribe(async () =>
            {
                await UpdateShopSettingsAsync();
            });

            _ea.GetEvent<ManagePauseSaleGroupSettingsSentEvent>().Subscribe(async () =>
            {
                await UpdateShopSettingsAsync();
            });

            // Method-group subscriptions like this one use Prism's default options, unlike the
            // three filtered MessageSentEvent registrations that follow.
            _ea.GetEvent<PrinterSettingsSentEvent>().Subscribe(CheckPrinterSettings);
            // The three MessageSentEvent subscriptions share one event and split it by substring
            // filter. Because Contains is used, "ChangeBranchNow" also matches, and a message
            // holding two keys runs both handlers. The message value is discarded; only the match
            // matters. PublisherThread runs the handler on the caller's thread, and false tells
            // Prism not to keep a strong reference to the handler.
            _ea.GetEvent<MessageSentEvent>().Subscribe(_ => OnConfirmChangeBranch(), ThreadOption.PublisherThread, false, filter => filter.Contains("ChangeBranch"));
            // Raising PropertyChanged for SolveNorettings makes bindings re-read the settings
            // object without replacing it.
            _ea.GetEvent<MessageSentEvent>().Subscribe(_ => RaisePropertyChanged("SolveNorettings"), ThreadOption.PublisherThread, false, filter => filter.Contains("RefreshNotificationSetting"));
            _ea.GetEvent<MessageSentEvent>().Subscribe(_ => OpenKioskMode(), ThreadOption.PublisherThread, false, filter => filter.Contains("OpenKioskMode"));
            // LoadBannerSettings runs synchronously on every banner change, on the publisher's
            // thread.
            _ea.GetEvent<BannerSettingsChangedEvent>().Subscribe(() =>
            {
                LoadBannerSettings();
            });
            _ea.GetEvent<LanguageSettingsSentEvent>().Subscribe(OnLanguageSettingsChanged);

            // This update event carries no data, so the sync handler is always called with null.
            _ea.GetEvent<MQTTSettingUpdateSentEvent>().Subscribe(() => OnMQTTPrivatePublishTopicSyncSettings(null));

            // OnTranslationLanguageChanged
            TranslationManager.Instance.LanguageChanged += OnTranslationLanguageChanged;

            // The received settings object is passed unchanged to UpdateMQTTSettingsAsync.
            _ea.GetEvent<MQTTSettingsSentEvent>().Subscribe(async data => await UpdateMQTTSettingsAsync(data));

            _ea.GetEvent<MQTTRequestClientListSentEvent>().Subscribe(async () =>
            {
                // This is the only handler in the method that catches its own errors. A failure
                // while publishing the client list is logged here and doesn't escape the async
                // void delegate.
                try
                {
                    await _restaurantService.HandlePublishMQTTClientListAsync();
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
            });
            // Test broadcast to all restaurants. The mode is read each time the event fires, not
            // when the handler is subscribed, so a mode change takes effect on the next event.
            // Private mode wins when both are on, and nothing is sent when neither is.
            _ea.GetEvent<MQTTSettingsSendBroadcastSentEvent>().Subscribe(payload => 
            {
                var isPrivateMode   = GetIsPrivateMode();
                var isOBLAREXMode    = GetIsOBLAREXMode();

                if (isPrivateMode)
                {
                    // In private mode the same string goes to both the versioned "oblarex/v1/..."
                    // topic and the unversioned one. The other mode sends only the versioned
                    // topic. Both use AtMostOnce, so a lost message isn't resent.
                    _restaurantService.PublishMessage<string>($"oblarex/v1/restaurant/test_broadcast", payload, MqttQualityOfServiceLevel.AtMostOnce, false, false);
                    _restaurantService.PublishMessage<string>($"oblarex/restaurant/test_broadcast", payload, MqttQualityOfServiceLevel.AtMostOnce, false, false);
                }
                else if (isOBLAREXMode)
                {
                    OnMQTTPOSPOSRestaurantPublish<string>($"oblarex/v1/restaurant/test_broadcast", payload, MqttQualityOfServiceLevel.AtMostOnce, false, false);
                }
            });
            // Same as the broadcast above but scoped to one restaurant by data.id. For example, id
            // "r5" gives "oblarex/v1/restaurant/r5/test_broadcast". A null id interpolates as an
            // empty string and gives "restaurant//test_broadcast".
            _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Subscribe(data =>
            {
                var isPrivateMode   = GetIsPrivateMode();
                var isOBLAREXMode    = GetIsOBLAREXMode();

                if (isPrivateMode)
                {
                    _restaurantService.PublishMessage<string>($"oblarex/v1/restaurant/{data.id}/test_broadcast", data.message, MqttQualityOfServiceLevel.AtMostOnce, false, false);
                    _restaurantService.PublishMessage<string>($"oblarex/restaurant/{data.id}/test_broadcast", data.message, MqttQualityOfServiceLevel.AtMostOnce, false, false);
                }
                else if (isOBLAREXMode)
                {
                    OnMQTTPOSPOSRestaurantPublish<string>($"oblarex/v1/restaurant/{data.id}/test_broadcast", data.message, MqttQualityOfServiceLevel.AtMostOnce, false, false);
                }

            });
            // Kitchen variant of the by-id broadcast. Private mode sends only the versioned topic
            // here, so the topic is built once and shared by both branches.
            _ea.GetEvent<MQTTSettingsSendBroadcastByIDForKitchenSentEvent>().Subscribe(data =>
            {
                var topic           = $"oblarex/v1/restaurant/{data.id}/test_broadcast";
                var isPrivateMode   = GetIsPrivateMode();
                var isOBLAREXMode    = GetIsOBLAREXMode();

                if (isPrivateMode)
                {
                    _restaurantService.PublishMessage<string>(topic, data.message, MqttQualityOfServiceLevel.AtMostOnce, false, false);
                }
                else if (isOBLAREXMode)
                {
                    OnMQTTPOSPOSRestaurantPublish<string>(topic, data.message, MqttQualityOfServiceLevel.AtMostOnce, false, false);
                }
            });
            // Pause-sale list responses. The caller supplies the full topic and payload. These
            // handlers read the mode flags straight from SolveNorettings instead of
            // GetIsPrivateMode and GetIsOBLAREXMode, and use ExactlyOnce delivery.
            _ea.GetEvent<MQTTResponseSentEvent<PauseSale>>().Subscribe(data => {
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSale>>(data.topic, data.payload, MqttQualityOfServiceLevel.ExactlyOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<InfoResponseMQTTList<PauseSale>>(data.topic, data.payload, MqttQualityOfServiceLevel.ExactlyOnce, false, true);
                }

            });
            // Same routing as the PauseSale response, typed for PauseSaleMQTT. Prism treats each
            // closed generic event type as a separate event, so each payload type needs its own
            // subscription.
            _ea.GetEvent<MQTTResponseSentEvent<PauseSaleMQTT>>().Subscribe(data => {
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSaleMQTT>>(data.topic, data.payload, MqttQualityOfServiceLevel.ExactlyOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<InfoResponseMQTTList<PauseSaleMQTT>>(data.topic, data.payload, MqttQualityOfServiceLevel.ExactlyOnce, false, true);
                }

            });
            _ea.GetEvent<MQTTPrintStatusSentEvent>().Subscribe(data => {
                // Only the part before the first '_' is used, e.g. clientId "abc_7" gives topic
                // "oblarex/v1/restaurant/abc/print/status". A clientId without '_' is used whole.
                // A null clientId throws before anything is published.
                var topicID     = data.clientId.Split('_')[0];
                var topic       = $"oblarex/v1/restaurant/{topicID}/print/status";
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    // The whole status object is the message body, including the clientId used to
                    // route it.
                    _restaurantService.PublishMessage<MQTTPrintStatus>(topic, data, MqttQualityOfServiceLevel.ExactlyOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<MQTTPrintStatus>(topic, data, MqttQualityOfServiceLevel.ExactlyOnce, false, true);
                }
            });

            _ea.GetEvent<MQTTSummaryPrintQueueResponseSentEvent>().Subscribe(data => {
                // Same split rule as the print status: ticket_id "abc_7" gives
                // "oblarex/v1/restaurant/abc/summary/print/queue".
                var topicID     = data.ticket_id.Split('_')[0];
                var topic       = $"oblarex/v1/restaurant/{topicID}/summary/print/queue";
                // A null list becomes an empty list, so receivers always get a list, never a null
                // body.
                var payload     = data.data != null ? data.data : new List<MQTTSummaryPrintQueue>();
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    _restaurantService.PublishMessage<List<MQTTSummaryPrintQueue>>(topic, payload, MqttQualityOfServiceLevel.ExactlyOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<List<MQTTSummaryPrintQueue>>(topic, payload, MqttQualityOfServiceLevel.ExactlyOnce, false, true);
                }
            });

            // Unlike the pause-sale responses above, the summary-topic variant uses AtLeastOnce,
            // so receivers may get the same message more than once.
            _ea.GetEvent<MQTTResponseSentEvent<PauseSaleForSummaryTopic>>().Subscribe(data => {
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSaleForSummaryTopic>>(data.topic, data.payload, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<InfoResponseMQTTList<PauseSaleForSummaryTopic>>(data.topic, data.payload, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }

            });
            // Order-result response. The object-typed event is a different event from the typed
            // MQTTResponseSentEvent subscriptions above, so it needs its own subscription.
            _ea.GetEvent<MQTTResponseSentEvent<object>>().Subscribe(data => {
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    _restaurantService.PublishMessage<string>(data.topic, data.transaction_id, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                    // The anonymous type gives the second message exactly three members:
                    // transaction_id, queue_receipt and queue_pausesale.
                    var obj = new
                    {
                        transaction_id      = data.transaction_id,
                        queue_receipt       = data.queue_receipt,
                        queue_pausesale     = data.queue_pausesale
                    };
                    // Replace changes every "response" in the topic, not only the last segment.
                    // For example, "oblarex/v1/abc/response" becomes
                    // "oblarex/v1/abc/new/response". The bare transaction_id goes to the original
                    // topic first, then the object with the queue numbers goes to the derived one.
                    _restaurantService.PublishMessage(data.topic.Replace("response", "new/response"), obj, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    // The vendor branch mirrors the private one. The bare id goes to data.topic,
                    // then the three-member object goes to the topic with "response" replaced by
                    // "new/response".
                    OnMQTTPOSPOSRestaurantPublish<string>(data.topic, data.transaction_id, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                    var obj = new
                    {
                        transaction_id      = data.transaction_id,
                        queue_receipt       = data.queue_receipt,
                        queue_pausesale     = data.queue_pausesale
                    };
                    OnMQTTPOSPOSRestaurantPublish(data.topic.Replace("response", "new/response"), obj, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }

            });
            // The payload is both the routing source and the message. data.topic picks the topic,
            // and the whole data object, topic field included, is the body.
            _ea.GetEvent<MQTTResponseQueryOrderSentEvent<InfoResponseMQTTList<PauseSaleForSearchOrder>>>().Subscribe(data => {
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSaleForSearchOrder>>(data.topic, data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<InfoResponseMQTTList<PauseSaleForSearchOrder>>(data.topic, data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
            });
            //Implement OLD MQTT Topic
            _ea.GetEvent<MQTTOrderResponseOldVersionSentEvent>().Subscribe(data => {
                // A null, empty or whitespace transaction_id ends the handler here, so no response
                // is published in either mode.
                if (string.IsNullOrWhiteSpace(data.transaction_id))
                    return;
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    // The two version flags are independent. With both true the id is published
                    // twice, once per topic shape; with both false, private mode sends nothing.
                    // For ticket "t1" the topics are "oblarex/v1/t1/response" and
                    // "oblarex/t1/response".
                    if (Utility.Instance.isMQTTNewVersion)
                    {
                        var topic = $"oblarex/v1/{data.ticket_id}/response";
                        _restaurantService.PublishMessage<string>(topic, data.transaction_id, MqttQualityOfServiceLevel.AtMostOnce, false, true);
                    }
                    if (Utility.Instance.isMQTTOldVersion)
                    {
                        var topic = $"oblarex/{data.ticket_id}/response";
                        _restaurantService.PublishMessage<string>(topic, data.transaction_id, MqttQualityOfServiceLevel.AtMostOnce, false, true);
                    }

                }
                else if(SolveNorettings.isEnableMQTTPOSPOS)
                {
                    // The vendor broker always gets the v1 topic shape, whatever the version flags
                    // say.
                    var topic = $"oblarex/v1/{data.ticket_id}/response";
                    OnMQTTPOSPOSRestaurantPublish<string>(topic, data.transaction_id, MqttQualityOfServiceLevel.AtMostOnce, false, true);
                }
            });

            //Implement OLD MQTT Topic
            _ea.GetEvent<MQTTOrderUpdateStockSentEvent>().Subscribe(data => {
                // Stock update. The versioned topic uses AtLeastOnce while the legacy topic uses
                // ExactlyOnce, so the two deliveries carry different guarantees for the same data.
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    if (Utility.Instance.isMQTTNewVersion)
                    {
                        _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSale>>("oblarex/v1/restaurant/order/stock", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                    }
                    if (Utility.Instance.isMQTTOldVersion)
                    {
                        _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSale>>("oblarex/order/stock", data, MqttQualityOfServiceLevel.ExactlyOnce, false, true);
                    }

                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<InfoResponseMQTTList<PauseSale>>("oblarex/v1/restaurant/order/stock", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
            }, ThreadOption.PublisherThread);

            //Get Payload With Topic oblarex/v1/{ticket_id}/order/all From MQTT Service And Publish To Child Windows
            _ea.GetEvent<MQTTOrderAllSentEvent>().Subscribe(async response => {
                // In private mode the summary publish is awaited first, so the legacy
                // "oblarex/order/all" message always goes out after it. The vendor broker gets
                // only the summary.
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    // Call Auto Update Order New MQTT Topic
                    await HandleMQTTPublishTopicSummary(response);
                    // Call Auto Update Order Old MQTT Topic
                    if (Utility.Instance.isMQTTOldVersion)
                    {
                        // Only qos and retain are named here. Any other optional parameters of
                        // PublishMessage take their defaults, unlike the positional calls used
                        // elsewhere in this method.
                        _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSale>>("oblarex/order/all", response, MqttQualityOfServiceLevel.ExactlyOnce, retain: true);
                    }
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    await HandleMQTTPublishTopicSummary(response);
                }
            });

            // The order, table and invoice handlers from here on share one shape. Each uses a
            // fixed topic under "oblarex/order" or "oblarex/table" without the v1 level, the same
            // topic in both modes, and AtLeastOnce. PublisherThread makes the publish call on the
            // caller's thread before Publish returns.
            _ea.GetEvent<MQTTPublishOrderAddSentEvent>().Subscribe(data => {
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSale>>("oblarex/order/create", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<InfoResponseMQTTList<PauseSale>>("oblarex/order/create", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
            }, ThreadOption.PublisherThread);

            // Move and split events carry the same pause-sale list type as the other order events.
            // Only the topic tells receivers which operation happened.
            _ea.GetEvent<MQTTPublishMoveSplitForWindowsSentEvent>().Subscribe(data => {
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSale>>("oblarex/order/move", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<InfoResponseMQTTList<PauseSale>>("oblarex/order/move", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
            }, ThreadOption.PublisherThread);

            _ea.GetEvent<MQTTPublishPaymentSplitForWindowsSentEvent>().Subscribe(data => {
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSale>>("oblarex/order/split", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<InfoResponseMQTTList<PauseSale>>("oblarex/order/split", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
            }, ThreadOption.PublisherThread);

            _ea.GetEvent<MQTTPublishOrderUpdateSentEvent>().Subscribe(data => {
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSale>>("oblarex/order/update", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<InfoResponseMQTTList<PauseSale>>("oblarex/order/update", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
            }, ThreadOption.PublisherThread);

            // Item updates sit one level below "oblarex/order/update". Under MQTT wildcard rules,
            // a subscriber on "oblarex/order/+" gets the update topic but not this one;
            // "oblarex/order/#" matches both.
            _ea.GetEvent<MQTTPublishOrderUpdateItemSentEvent>().Subscribe(data => {
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSale>>("oblarex/order/update/item", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<InfoResponseMQTTList<PauseSale>>("oblarex/order/update/item", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
            }, ThreadOption.PublisherThread);

            _ea.GetEvent<MQTTPublishOrderDeleteSentEvent>().Subscribe(data => {
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSale>>("oblarex/order/delete", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<InfoResponseMQTTList<PauseSale>>("oblarex/order/delete", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
            }, ThreadOption.PublisherThread);

            // Table merge and move use the "oblarex/table" prefix, separate from the order topics.
            _ea.GetEvent<MQTTPublishTableMergeSentEvent>().Subscribe(data => {
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSale>>("oblarex/table/merge", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<InfoResponseMQTTList<PauseSale>>("oblarex/table/merge", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
            }, ThreadOption.PublisherThread);

            _ea.GetEvent<MQTTPublishTableMoveSentEvent>().Subscribe(data => {
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSale>>("oblarex/table/move", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<InfoResponseMQTTList<PauseSale>>("oblarex/table/move", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
            }, ThreadOption.PublisherThread);

            _ea.GetEvent<MQTTPublishPrintInvoiceForWindowsSentEvent>().Subscribe(data => {
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSale>>("oblarex/order/print_invoice_windows", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<InfoResponseMQTTList<PauseSale>>("oblarex/order/print_invoice_windows", data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
            }, ThreadOption.PublisherThread);

            // Queue receipt number. The payload is a plain int, and the caller chooses the full
            // topic.
            _ea.GetEvent<MQTTPublishQueueReceiptSentEvent>().Subscribe(data => {
                var isPrivateMode   = GetIsPrivateMode();
                var isOBLAREXMode    = GetIsOBLAREXMode();

                if (isPrivateMode)
                {
                    _restaurantService.PublishMessage<int>(data.topic, data.payload, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
                else if (isOBLAREXMode)
                {
                    OnMQTTPOSPOSRestaurantPublish<int>(data.topic, data.payload, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
            }, ThreadOption.PublisherThread);

            _ea.GetEvent<MQTTPublishQueueReceiptSentEvent>().Subscribe((data) =>
            {
                var isPrivateMode = GetIsPrivateMode();
                var isOBLAREXMode = GetIsOBLAREXMode();

                if (isPrivateMode)
                {
                    _restaurantService.PublishMessage<int>(data.topic, data.payload, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
                else if (isOBLAREXMode)
                {
                    OnMQTTPOSPOSRestaurantPublish<int>(data.topic, data.payload, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
            }, ThreadOption.PublisherThread);
            
            //Get Payload With Topic oblarex/v1/restaurant/table/active From MQTT Service And Publish For 1 Branch 1 Message Retain

            _ea.GetEvent<MQTTLatestPauseSaleSentEvent>().Subscribe(data => {
                // Snapshot of active tables on one fixed topic shared by the branch. Both branches
                // pass true as the fourth flag, unlike the order events. Private mode uses
                // AtLeastOnce and the other mode AtMostOnce.
                var isPrivateMode   = GetIsPrivateMode();
                var isOBLAREXMode    = GetIsOBLAREXMode();
                var topic           = "oblarex/v1/restaurant/table/active";

                if (isPrivateMode)
                {
                    _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSale>>(topic, data, MqttQualityOfServiceLevel.AtLeastOnce, true, true);
                }
                else if (isOBLAREXMode)
                {
                    OnMQTTPOSPOSRestaurantPublish<InfoResponseMQTTList<PauseSale>>(topic, data, MqttQualityOfServiceLevel.AtMostOnce, true, true);
                }
            });

            // The SOLVENORhow events go to named methods. Five of them, for order, change,
            // close-dialog, QR-payment and member-enter events, share OnMQTTSOLVENORhowPublish, so
            // that method receives all their payloads alike.
            _ea.GetEvent<SOLVENORhowSubscribeSentEvent>().Subscribe(OnMQTTSOLVENORhowSubscribeAsync);
            _ea.GetEvent<SOLVENORhowUnSubscribeSentEvent>().Subscribe(OnMQTTSOLVENORhowUnSubscribeAsync);
            _ea.GetEvent<SOLVENORhowInitialActivitySentEvent>().Subscribe(OnMQTTSOLVENORhowInitialActivity);
            _ea.GetEvent<SOLVENORhowTestLinkPongActivitySentEvent>().Subscribe(OnMQTTSOLVENORhowReplyTestLinkPongActivity);
            _ea.GetEvent<SOLVENORhowOrderSentEvent>().Subscribe(OnMQTTSOLVENORhowPublish);
            _ea.GetEvent<SOLVENORhowChangeSentEvent>().Subscribe(OnMQTTSOLVENORhowPublish);
            _ea.GetEvent<SOLVENORhowCloseDialogSentEvent>().Subscribe(OnMQTTSOLVENORhowPublish);
            _ea.GetEvent<SOLVENORhowQrCodePaymentSentEvent>().Subscribe(OnMQTTSOLVENORhowPublish);
            _ea.GetEvent<SOLVENORhowMemberEnterSentEvent>().Subscribe(OnMQTTSOLVENORhowPublish);

            //Update PauseSale Template
            _ea.GetEvent<UpdateTemplatePauseSaleSentEvent>().Subscribe(UpdateTemplatePauseSale);

            // The loading flag is passed to OnCheckBeforeLogoutAsync. As an async lambda, the
            // publisher doesn't wait for the check to finish.
            _ea.GetEvent<LoadingSentEvent>().Subscribe(async(loading) => {
                await OnCheckBeforeLogoutAsync(loading);
            });

            // A cache clear stops the MQTT service through OnStopMQTTService.
            _ea.GetEvent<ClearCacheSentEvent>().Subscribe(OnStopMQTTService);

            //Update KitchenDisplays Layout
            _ea.GetEvent<KitchenDisplaySettingsSentEvent>().Subscribe(() => {
                // Kitchen display layout changes reload through UpdateKitchenDisplaySettings, with
                // no data passed along.
                UpdateKitchenDisplaySettings();
            });

            _ea.GetEvent<MQTTKitchenDisplayConnectedSentEvent>().Subscribe(data => {

                var isPrivateMode   = GetIsPrivateMode();
                var isOBLAREXMode    = GetIsOBLAREXMode();
                // Kitchen-display topics sit outside the "oblarex/v1" prefix. They are sent
                // AtMostOnce, not retained, and with the last flag false.
                var topic           = $"oblarex/kitchen/{data.uuid}/connected";

                if (isPrivateMode)
                {
                    // The display gets the connection result as a BodyResponse wrapping
                    // data.success. The test-link reply below always wraps true.
                    _restaurantService.PublishMessage<BodyResponse<bool>>(topic, new BodyResponse<bool>(data.success), MqttQualityOfServiceLevel.AtMostOnce, false, false);
                }
                else if (isOBLAREXMode)
                {
                    OnMQTTPOSPOSRestaurantPublish<BodyResponse<bool>>(topic, new BodyResponse<bool>(data.success), MqttQualityOfServiceLevel.AtMostOnce, false, false);
                }

            });

            _ea.GetEvent<MQTTKitchenDisplayTestLinkSentEvent>().Subscribe(data => {

                var isPrivateMode   = GetIsPrivateMode();
                var isOBLAREXMode    = GetIsOBLAREXMode();
                // For example, uuid "u1" gives "oblarex/kitchen/u1/ok".
                var topic           = $"oblarex/kitchen/{data.uuid}/ok";

                if (isPrivateMode)
                {
                    _restaurantService.PublishMessage<BodyResponse<bool>>(topic, new BodyResponse<bool>(true), MqttQualityOfServiceLevel.AtMostOnce, false, false);
                }
                else if (isOBLAREXMode)
                {
                    OnMQTTPOSPOSRestaurantPublish<BodyResponse<bool>>(topic, new BodyResponse<bool>(true), MqttQualityOfServiceLevel.AtMostOnce, false, false);
                }

            });

            _ea.GetEvent<MQTTKitchenDisplayOrderTableSentEvent>().Subscribe(body => {
                // The topic is keyed by the display's ShowId, e.g. ShowId "k1" gives
                // "oblarex/kitchen/k1/order_all".
                var topic = $"oblarex/kitchen/{body.ShowId}/order_all";
                // Only the topic is built here. The mode check and the publish itself are left to
                // HandlePublishKitchenOrderTables, which also receives the body.
                HandlePublishKitchenOrderTables(topic, body);
            });

            _ea.GetEvent<MQTTNotificationAllSentEvent>().Subscribe(body => {

                // Sending notifications is left entirely to SendNotificationToClientDevice. No
                // mode check is made in this handler.
                SendNotificationToClientDevice(body);

            });

            _ea.GetEvent<MQTTClientRequestSentEvent>().Subscribe(data => {
                // The topic is built from this device's ticket id plus the requested sub-topic.
                // For example, ticket "t1" and topic "orders" give
                // "oblarex/v1/restaurant/t1/orders".
                var ticketID        = Utility.Instance.GetTicketID();
                var topic           = $"oblarex/v1/restaurant/{ticketID}/{data.topic}";

                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    // The request object itself is the body, so its topic field travels with it.
                    _restaurantService.PublishMessage<MQTTClientRequest>(topic, data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<MQTTClientRequest>(topic, data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }

            });

            _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Subscribe(data => {

                // The log line is written before the null check, so null requests are logged too.
                _logError.Information("MQTTClientWithBodyRequestSentEvent: " + Utility.Instance.SerializeObject(data));

                // A null request publishes MQTTClientWithBodyRequestFailureSentEvent and sends
                // nothing over MQTT.
                if (data == null)
                {
                    _ea.GetEvent<MQTTClientWithBodyRequestFailureSentEvent>().Publish();
                    return;
                }

                // Same topic rule as MQTTClientRequestSentEvent above: the device's ticket id plus
                // the requested sub-topic.
                var ticketID    = Utility.Instance.GetTicketID();
                var topic       = $"oblarex/v1/restaurant/{ticketID}/{data.topic}";

                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    _restaurantService.PublishMessage<InfoResponseMQTTList<PauseSaleMQTT>>(topic, data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    OnMQTTPOSPOSRestaurantPublish<InfoResponseMQTTList<PauseSaleMQTT>>(topic, data, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                }

            });

            // The all-displays kitchen order event goes to a named method, unlike the per-display
            // order_all lambda above.
            _ea.GetEvent<MQTTKitchenDisplayOrderTableAllSentEvent>().Subscribe(MQTTPublishKitchenOrderAll);

            // MQTT Subscribe
            _ea.GetEvent<MQTTReceiveOrderAllForDashboardSentEvent>().Subscribe(ReceiveOrderAll);
            // Inbound events from here on bring data received from the broker into the dashboard,
            // each through a named receive method.
            _ea.GetEvent<MQTTReceiveKitchenDisplayInitialForDashboardSentEvent>().Subscribe(ReceiveKitchenDisplayInitial);
            _ea.GetEvent<MQTTReceiveKitchenDisplayTestLinkForDashboardSentEvent>().Subscribe(ReceiveKitchenDisplayTestLink);
            // UpdateMQTTConnectedStatus receives the private broker's connection state.
            _ea.GetEvent<MQTTPrivateConnectedStatusSentEvent>().Subscribe(UpdateMQTTConnectedStatus);
            _ea.GetEvent<MQTTReceiveSettingTableAllForDashboardSentEvent>().Subscribe(UpdateMqttRestaurantSettingsForClient);
            _ea.GetEvent<MQTTQueueDisplayAllQueuesUpdateEvent>().Subscribe(ReceiveQueueDisplayAll);
            _ea.GetEvent<ShowUpgradePackageSentEvent>().Subscribe(ShowUpgradePackage);
            _ea.GetEvent<MQTTSettingsUpdateEvent>().Subscribe(OnMQTTSettingsUpdate);
            // These last three use ThreadOption.UIThread, so Prism runs the handlers on the UI
            // thread and they can update bound state directly. The handlers above run on Prism's
            // default publisher thread.
            _ea.GetEvent<MQTTTotalResponseEvent>().Subscribe(OnReceiveTableCount, ThreadOption.UIThread);
            _ea.GetEvent<MQTTQueueDisplayPublishEvent>().Subscribe(OnMQTTQueueDisplayPublish, ThreadOption.UIThread);
            _ea.GetEvent<MQTTQueueDisplaySpeakRequestEvent>().Subscribe(OnMQTTQueueDisplaySpeakRequestEvent, ThreadOption.UIThread);
        }
    }
}
