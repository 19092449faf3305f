/*
 * Handles the dashboard's MQTT traffic: kitchen-display registration and test-link requests,
 * received table lists and restaurant settings, and outgoing sync, show-screen and kitchen-order
 * messages. Incoming handlers write to SQLite or the pause-sale stores inside a transaction,
 * commit, then reply on "oblarex/kitchen/<uuid>/..." topics. Replies go through _restaurantService
 * or through OnMQTTPOSPOSRestaurantPublish, depending on the private or OBLAREX mode. Received
 * settings rebuild TitleTableList and Groups. The sync publishers read those fields back, so these
 * members share state through them, through SolveNorettings and through the Utility.Instance
 * flags. Most handlers are async void, so each catches its own exceptions, logs them, and in some
 * cases shows an alert dialog.
 */
using Microsoft.ML.OnnxRuntime;
using solbeto.Converter;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Views;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public partial class DashboardViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Registers a kitchen display by uuid, or refreshes an existing one, then replies on
        /// "&lt;uuid&gt;/connected". For an existing record it updates the name and timestamp and
        /// republishes the fetched list as an event. For a new record it adds the display to
        /// KitchenDisplayList and stores the display, its single "all" category and the links
        /// between them in one transaction. If uuid is null, nothing is written, the empty
        /// transaction still commits, the reply carries isConnected false, and the topic becomes
        /// "oblarex/kitchen//connected".
        /// </summary>
        private async void ReceiveKitchenDisplayInitial(KitchenDisplayInitial kitchen)
        {
            // The transaction and both mode flags are taken before the try block so that the catch
            // block can roll back and reply in the same mode.
            IDbTransaction trans = SQLiteHelper.Instance.GetDBTransaction();
            bool isPrivateMode = GetIsPrivateMode();
            bool isOBLAREXMode = GetIsOBLAREXMode();
            try
            {
                bool isConnected = false;
                if (kitchen.uuid != null)
                {
                    List<KitchenDisplayData> tmpKitchenDisplayList = await SQLiteHelper.Instance.GetKitchenDisplayFullByIdAsync(kitchen.uuid);
                    // This is set only after the lookup returns, so a lookup that throws ends in
                    // the catch block, which replies false.
                    isConnected = true;
                    if (tmpKitchenDisplayList.Count > 0)
                    {
                        KitchenDisplayData d = tmpKitchenDisplayList[0];
                        d.KitchenName = kitchen.name;
                        d.timestamp = Utility.Instance.GetDateTimeCurrent();
                        await SQLiteHelper.Instance.UpdateKitchenDisplay(d, trans);
                        // The event carries the whole fetched list, not only the updated first
                        // entry.
                        _ea.GetEvent<MQTTKitchenDisplayOrderTableAllSentEvent>().Publish(tmpKitchenDisplayList);
                    }
                    else
                    {
                        KitchenDisplayData kitchenDisplay = new KitchenDisplayData()
                        {
                            KitchenName = kitchen.name,
                            ShowId = kitchen.uuid,
                            timestamp = Utility.Instance.GetDateTimeCurrent(),
                            SpecificPrintingCatelgoies = new List<Category>() {
                                new Category{ _id = "all", name = "All".Translate(), type = "all" }
                            },
                            KitchenDisplayOrderTables = new List<KitchenDisplayOrderTable>(),
                        };
                        // The in-memory add happens before the database writes, and a later
                        // rollback does not remove this entry from KitchenDisplayList.
                        KitchenDisplayList.Add(kitchenDisplay);
                        await SQLiteHelper.Instance.AddKitchenDisplayList(new List<KitchenDisplayData>() { kitchenDisplay }, trans);
                        List<Category> categories = kitchenDisplay.SpecificPrintingCatelgoies;
                        await SQLiteHelper.Instance.AddCategoryList(categories, trans);
                        // Creates one link row per category, keyed by the display's ShowId. Here
                        // there is exactly one row: printerId is the uuid and categoryId is "all".
                        var f = categories.Select(category => new SpecificPrintingCategory()
                        {
                            printerId = kitchenDisplay.ShowId,
                            categoryId = category._id
                        }).ToList();
                        await SQLiteHelper.Instance.AddSpecificPrintingCategory(f, trans);
                    }
                }
                trans.Commit();

                var topic = "oblarex/kitchen/" + kitchen.uuid + "/connected";
                // The reply is sent in at most one mode, with private mode taking priority. If
                // neither mode is active, no reply is sent.
                if (isPrivateMode)
                {
                    _restaurantService.PublishMessage(topic, new { isConnected = isConnected }, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, false, false);
                }
                else if (isOBLAREXMode)
                {
                    // Passing false for retain means the status is not kept by the broker. Passing
                    // false for ignoreAlert means a publish failure also shows a dialog.
                    OnMQTTPOSPOSRestaurantPublish(topic, new { isConnected = isConnected }, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, false, false);
                }
            }
            catch (Exception ex)
            {
                // On any failure the writes are rolled back and the display is still told
                // isConnected false, so it is never left without an answer.
                trans.TryRollback(_logError);
                _logError.Error(ex, ex.Message);

                var topic = "oblarex/kitchen/" + kitchen.uuid + "/connected";
                if (isPrivateMode)
                {
                    _restaurantService.PublishMessage(topic, new { isConnected = false }, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, false, false);
                }
                else if (isOBLAREXMode)
                {
                    OnMQTTPOSPOSRestaurantPublish(topic, new { isConnected = false }, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, false, false);
                }
            }
        }

        /// <summary>
        /// Answers a test link by refreshing the matched display's timestamp, then replies
        /// isConnected true on "&lt;uuid&gt;/ok". The true reply is sent even when uuid is null or
        /// no record matched. Only a thrown exception suppresses it: the catch block rolls back and
        /// logs, but sends no reply.
        /// </summary>
        private async void ReceiveKitchenDisplayTestLink(KitchenDisplayInitial kitchen)
        {
            IDbTransaction trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                if (kitchen.uuid != null)
                {
                    List<KitchenDisplayData> tmpKitchenDisplayList = await SQLiteHelper.Instance.GetKitchenDisplayForTestLink(kitchen.uuid);
                    if (tmpKitchenDisplayList.Count > 0)
                    {
                        KitchenDisplayData d = tmpKitchenDisplayList[0];
                        d.timestamp = Utility.Instance.GetDateTimeCurrent();
                        await SQLiteHelper.Instance.UpdateKitchenDisplay(d, trans);
                    }
                }
                trans.Commit();

                // Unlike in ReceiveKitchenDisplayInitial, the mode flags are read after the
                // commit, because the failure path here does not need them.
                bool isPrivateMode = GetIsPrivateMode();
                bool isOBLAREXMode = GetIsOBLAREXMode();
                var topic = "oblarex/kitchen/" + kitchen.uuid + "/ok";
                if (isPrivateMode)
                {
                    _restaurantService.PublishMessage(topic, new { isConnected = true }, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, false, true);
                }
                else if (isOBLAREXMode)
                {
                    // The last argument sets ignoreAlert to true, so a failed reply is only
                    // logged.
                    OnMQTTPOSPOSRestaurantPublish(topic, new { isConnected = true }, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, false, true);
                }

            }
            catch (Exception ex)
            {
                trans.TryRollback(_logError);
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Replaces the local pause-sale store with the received list, filling in missing names
        /// first. An empty list skips the delete, so the existing rows survive and only an empty
        /// transaction commits. Any failure rolls back to the old rows and shows a foreground
        /// alert.
        /// </summary>
        private async void ReceiveOrderAll(InfoResponseMQTTList<PauseSale> responseList)
        {
            IDbTransaction trans = PauseSaleHelper.Instance.GetDBTransaction();
            try
            {
                var pauseSaleList = responseList.data;
                if (pauseSaleList.Count > 0)
                {
                    // Deleting in the same transaction as the insert means a failed insert leaves
                    // the previous rows in place.
                    await PauseSaleHelper.Instance.DeleteAll(trans);
                    pauseSaleList.ForEach(pauseSale =>
                    {
                        // Only blank names are filled. Every entry, named or not, still gets
                        // name_length recomputed below.
                        if (String.IsNullOrWhiteSpace(pauseSale.name))
                        {
                            // Table number 0 always takes its title, whatever the mode.
                            if (pauseSale.table_no == 0)
                            {
                                pauseSale.name = pauseSale.title;
                            }
                            else if (SolveNorettings.ModeType.Equals("Restaurant"))
                            {
                                int tableNo = pauseSale.table_no;
                                // In Restaurant mode the name comes from the current
                                // TitleTableList entry with the same table_no. With no match,
                                // table 5 becomes the name "5".
                                var f = TitleTableList.Where(it => it.table_no == pauseSale.table_no).FirstOrDefault();
                                var name = f?.name ?? tableNo.ToString();
                                pauseSale.name = name;
                            }
                            else
                            {
                                pauseSale.name = pauseSale.title;
                            }
                        }
                        var name_length = Utility.Instance.GetTitleTableNameLength(pauseSale.name);
                        pauseSale.name_length = name_length;
                    });
                    await PauseSaleHelper.Instance.AddList(pauseSaleList, trans);
                }
                trans.Commit();

            }
            catch (Exception ex)
            {
                trans.TryRollback(_logError);
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
            }
        }

        /// <summary>
        /// A null list reloads tables from the OBLAREX store. Groups are always reloaded, so the
        /// payload pairs current groups with the given tables.
        /// </summary>
        private async Task<object> HandlePublishTopicSyncSettings(List<PauseSale> titleTableList)
        {
            if (titleTableList != null)
            {
                // Keeps the caller's list as given. HandleMappingGroupName later reads both
                // TitleTableList and Groups, so this method updates what kitchen publishes see.
                TitleTableList = titleTableList;
            }
            else
            {
                TitleTableList = await PauseSaleHelper.InstanceOBLAREX.GetAll();
            }
            Groups = await PauseSaleHelper.InstanceOBLAREX.GetPauseSaleGroups();

            // The returned object is whatever GetRestaurantSettings builds from the two lists.
            // Callers send it unchanged as the "table/all" payload.
            var resObj = await Utility.Instance.GetRestaurantSettings(TitleTableList, Groups);

            return resObj;
        }

        /// <summary>
        /// In private parent mode with a connected service client, publishes the table settings on
        /// both the versioned and the unversioned "table/all" topics. When nothing else holds,
        /// nothing is sent.
        /// </summary>
        private async void OnMQTTPrivatePublishTopicSyncSettings(List<PauseSale> titleTableList = null)
        {
            try
            {
               
                if (_restaurantService.IsClientConnected() && SolveNorettings.isMQTTPrivateParentMode)
                {

                    var resObj = await HandlePublishTopicSyncSettings(titleTableList);
                    _restaurantService.PublishMessage("oblarex/v1/restaurant/table/all", resObj);
                    _restaurantService.PublishMessage("oblarex/table/all", resObj);

                    // The blank check runs first, so a null latestTableNo skips the branch instead
                    // of throwing. Only the exact value "-1" triggers the extra message.
                    if (!string.IsNullOrWhiteSpace(Utility.Instance.latestTableNo) && Utility.Instance.latestTableNo.Equals("-1"))
                    {
                        var ticketId = Utility.Instance.GetTicketID();
                        // The "active" message carries an empty data list, stamped with the
                        // current ticket id and device details.
                        var tableActiveFront = new InfoResponseMQTTList<PauseSale>()
                        {
                            _id = "",
                            success = 1,
                            platform = "windows",
                            version = Utility.Instance.Version,
                            device_name = SolveNorettings.DeviceName,
                            data = new List<PauseSale>(),
                            dbname = SolveNorettings.DBName,
                            message = "",
                            ticket_id = ticketId
                        };
                        _restaurantService.PublishMessage("oblarex/v1/restaurant/table/active", tableActiveFront);
                    }

                }

            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                // The dialog call is not awaited, so the method returns while the dialog is still
                // pending.
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Clears the OBLAREX connected flag and reports "Disconnected" on both the OBLAREX and the
        /// private status events.
        /// </summary>
        private void OnMQTTPOSPOSDisconnectedAsync(MQTTnet.Client.MqttClientDisconnectedEventArgs arg)
        {
            Utility.Instance.isMqttOBLAREXConected = false;
            _ea.GetEvent<MQTTConnectedStatusSentEvent>().Publish("Disconnected");
            _ea.GetEvent<MQTTPrivateConnectedStatusSentEvent>().Publish("Disconnected");
        }

        #region OBLAREX Show Methods
        /// <summary>
        /// Sends the show screen its "initial" activity, built from ShopSetting: currency symbol
        /// and decimal places, shop name and image, labels and e-commerce link. It publishes only
        /// when the feature is enabled, _mqttOblaRexClient is connected and a show id is available.
        /// A missing currency or e-commerce setting throws, and the catch block logs it and shows a
        /// dialog.
        /// </summary>
        private async void OnMQTTSOLVENORhowInitialActivity()
        {
            if (!Utility.Instance.isEnableSOLVENORhow)
            {
                return;
            }
            if (_mqttOblaRexClient != null && _mqttOblaRexClient.IsConnected)
            {
                try
                {

                    var currencyObj = ShopSetting.currency;
                    string currencySymbol = currencyObj.symbol;
                    int decimalScale = currencyObj.decimal_places;

                    string shopImage = ShopSetting.image;
                    bool isEnableEcommerce = ShopSetting.enable_ecommerce;
                    EcommerceSetting ecommerceSetting = ShopSetting.ecommerce_setting;
                    string shopName = ShopSetting.name;
                    // ecommerce_setting is read only when e-commerce is enabled. Otherwise the
                    // path is empty and the URL below is just the base address.
                    string ecommerceURLPath = isEnableEcommerce ? ecommerceSetting.ecommerce_url : "";
                    string imagePath = new ShopImagePathConverter().ConvertForSOLVENORhow(ShopSetting);


                    // The labels are Thai only when LanguageTag is exactly "th-TH". Any other tag
                    // gets English.
                    SolveNorhowActivityInitial body = new SolveNorhowActivityInitial()
                    {
                        version = 1,
                        interactive = true,
                        activity = "initial",
                        media_type = "image",
                        mode = "display_order",
                        currency = currencySymbol,
                        pos_id = Utility.Instance.SOLVENORhowBasedTopic,
                        label_total = Properties.Settings.Default.LanguageTag.Equals("th-TH") ? "รวม" : "Total",
                        label_discount = Properties.Settings.Default.LanguageTag.Equals("th-TH") ? "ส่วนลด" : "Discount",
                        label_change = Properties.Settings.Default.LanguageTag.Equals("th-TH") ? "ทอน" : "Change",
                        decimal_scale = decimalScale,
                        ecommerce_url = "https://shop.example/" + ecommerceURLPath,
                        slide_media = new List<object>()
                    {
                        new { url = imagePath, name = shopName }
                    }
                    };


                    // The show id is loaded lazily from the saved settings the first time it is
                    // needed. A blank id means nothing is published.
                    if (Utility.Instance.SOLVENORhowId == null)
                    {
                        Utility.Instance.SOLVENORhowId = Properties.Settings.Default.SolveNorhowID;
                    }

                    if (!string.IsNullOrWhiteSpace(Utility.Instance.SOLVENORhowId))
                    {
                        // With body.activity "initial" and id X, this builds the topic
                        // "pp_show/X/activity/initial".
                        var topic = "pp_show/" + Utility.Instance.SOLVENORhowId + "/activity/" + body.activity;
                        OnMQTTPOSPOSCommonPublish(topic, body, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce);
                    }
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
                }
            }
        }

        /// <summary>
        /// Answers a show-screen ping on "pp_show/&lt;id&gt;/activity/testLinkPong". It uses the
        /// same enable, connection and id checks as the initial activity.
        /// </summary>
        private async void OnMQTTSOLVENORhowReplyTestLinkPongActivity()
        {
            if (!Utility.Instance.isEnableSOLVENORhow)
            {
                return;
            }
            if (_mqttOblaRexClient != null && _mqttOblaRexClient.IsConnected)
            {
                try
                {
                    if (Utility.Instance.SOLVENORhowId == null)
                    {
                        Utility.Instance.SOLVENORhowId = Properties.Settings.Default.SolveNorhowID;
                    }

                    if (!string.IsNullOrWhiteSpace(Utility.Instance.SOLVENORhowId))
                    {
                        var topic = "pp_show/" + Utility.Instance.SOLVENORhowId + "/activity/testLinkPong";

                        // The payload is the string "{}". OnMQTTPOSPOSCommonPublish sends strings
                        // unchanged, so the message body is literally {} rather than a JSON-quoted
                        // string.
                        OnMQTTPOSPOSCommonPublish(topic, "{}", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce);
                    }
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
                }
            }
        }

        /// <summary>
        /// Publishes any show activity on "pp_show/&lt;id&gt;/activity/&lt;activity&gt;". The topic
        /// suffix comes from the body itself, so the caller only needs to set body.activity.
        /// </summary>
        private async void OnMQTTSOLVENORhowPublish(ISolveNorhowActivity body)
        {
            try
            {
                if (!Utility.Instance.isEnableSOLVENORhow)
                {
                    return;
                }
                if (_mqttOblaRexClient != null && _mqttOblaRexClient.IsConnected)
                {

                    if (Utility.Instance.SOLVENORhowId == null)
                    {
                        Utility.Instance.SOLVENORhowId = Properties.Settings.Default.SolveNorhowID;
                    }

                    if (!string.IsNullOrWhiteSpace(Utility.Instance.SOLVENORhowId))
                    {
                        var topic = "pp_show/" + Utility.Instance.SOLVENORhowId + "/activity/" + body.activity;
                        OnMQTTPOSPOSCommonPublish(topic, body, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce);
                    }
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
            }
        }

        #endregion OBLAREX Show Methods

        #region MQTT RESTAURANT SETTINGS FOR CLIENT ONLY
        /// <summary>
        /// Applies restaurant settings pushed to a client: it copies the scalar fields into
        /// SolveNorettings and saves them, then rebuilds the table list and replaces the OBLAREX
        /// tables and groups in one transaction. Settings are saved before that transaction starts.
        /// A failure inside the transaction is only logged, and the new settings stay saved.
        /// </summary>
        private async void UpdateMqttRestaurantSettingsForClient(InfoResponseMQTTSettings response)
        {
            // Logging gets its own empty catch, so a response that cannot be serialized still gets
            // applied.
            try
            {
                _log.Information(Newtonsoft.Json.JsonConvert.SerializeObject(response) + "\n");
            }
            catch (Exception)
            {
            }

            try
            {

                // The client is marked started and connected before any field is read, so these
                // flags stay set even if applying the settings later fails.
                Utility.Instance.isMqttClientStarted = true;
                Utility.Instance.isMqttPrivateConected = true;

                SolveNorettings.AmountTable = response.amount;
                // The incoming value is multiplied by 100, so 0.1 becomes 10.
                SolveNorettings.ServiceChargeRate = response.service_charge_percent * 100;
                SolveNorettings.isEnableCeilingOrderPrice = response.ceiling_status;
                SolveNorettings.OrderPriceRoundingRule = response.order_price_rounding_rule;
                SolveNorettings.OrderPriceRoundingRuleValue = response.order_price_rounding_rule_value;
                SolveNorettings.RoundingRule = response.rounding_rule;
                SolveNorettings.RoundingRuleValue = response.rounding_rule_value;

                // Extra rounding settings change only when at least one of the two rules is
                // present. Absent rules leave the stored values untouched.
                if (response.order_discount_rounding_rule != null || response.discount_rounding_rule != null)
                {
                    ExtraSettings newExtraSettings = SolveNorettings.ExtraSettingsObj;
                    if (newExtraSettings.orderDiscountRounding == null)
                    {
                        newExtraSettings.orderDiscountRounding = new DiscountRoundingSettings();
                    }
                    if (newExtraSettings.billDiscountRounding == null)
                    {
                        newExtraSettings.billDiscountRounding = new DiscountRoundingSettings();
                    }

                    if (response.order_discount_rounding_rule != null)
                    {
                        newExtraSettings.orderDiscountRounding.rule = (int)response.order_discount_rounding_rule;
                        // A rule can arrive without its value. In that case only rule changes and
                        // the old ruleValue is kept.
                        if (response.order_discount_rounding_rule_value != null)
                        {
                            newExtraSettings.orderDiscountRounding.ruleValue = (int)response.order_discount_rounding_rule_value;
                        }
                    }
                    if (response.discount_rounding_rule != null)
                    {
                        newExtraSettings.billDiscountRounding.rule = (int)response.discount_rounding_rule;
                        if (response.discount_rounding_rule_value != null)
                        {
                            newExtraSettings.billDiscountRounding.ruleValue = (int)response.discount_rounding_rule_value;
                        }
                    }
                    // The edited object is written back through the property rather than only
                    // mutated in place.
                    SolveNorettings.ExtraSettingsObj = newExtraSettings;
                }

                SolveNorettings.isExceptAtStore = response.is_except_at_store;
                SolveNorettings.isExceptTakeAway = response.is_except_take_away;
                SolveNorettings.isShowTableNameHistoryBill = response.show_table_name_history_bill;
                SolveNorettings.EMenuQRCodeType = response.eMenuQRCodeType;
                Utility.Instance.ProductGroupsFromRestaurantServer = response.orderProductGroups;
                var titles = response.titles;
                var groups = response.groups;
                var newlist = new List<PauseSale>();
                // Builds tables numbered 1 to amount from titles[i]. If titles has fewer than
                // amount entries, the method throws, lands in the outer catch, and SolveNorettings
                // is already partly changed in memory.
                for (var i = 0; i < response.amount; i++)
                {
                    var title = titles[i];
                    var name_length = Utility.Instance.GetTitleTableNameLength(title);
                    var pauseSale = new PauseSale()
                    {
                        table_no = i + 1,
                        name = title,
                        title = title,
                        name_length = name_length
                    };

                    // A table takes the first group whose tableNoList contains its number. With
                    // amount 3 and a group listing [2, 3], tables 2 and 3 get that group and table
                    // 1 gets none.
                    var group = groups
                                 .Where(item => item.tableNoList.Any(tableNo => tableNo == (i + 1)))
                                 .FirstOrDefault();
                    if (group != null)
                    {
                        pauseSale.group = group;
                    }

                    newlist.Add(pauseSale);
                }
                TitleTableList = newlist;

                Utility.Instance.SolveNorettings = SolveNorettings;
                // Saved outside the table transaction, so a rollback below does not undo this
                // save.
                await SQLiteHelper.Instance.Update(SolveNorettings);
                IDbTransaction trans = PauseSaleHelper.InstanceOBLAREX.GetDBTransaction();
                try
                {
                    // Tables and groups are each deleted and re-added in the same transaction, so
                    // the store never holds a mix of old and new rows.
                    await PauseSaleHelper.InstanceOBLAREX.DeleteAll(trans);
                    await PauseSaleHelper.InstanceOBLAREX.AddList(TitleTableList, trans);

                    await PauseSaleHelper.InstanceOBLAREX.DeletePauseSaleGroupAll(trans);
                    await PauseSaleHelper.InstanceOBLAREX.AddPauseSaleGroupList(groups, trans);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.TryRollback(_logError);
                    _logError.Error(ex, ex.Message);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
            }
        }

        private async void OnMQTTPOSPOSPublishTopicSyncSettings(List<PauseSale> titleTableList = null)
        {
            try
            {

                // Only a connected parent in OBLAREX mode publishes, and only on the versioned
                // topic. The restaurant publish adds the DBName prefix and retains the message.
                if (_mqttRestaurantClient != null && _mqttRestaurantClient.IsConnected && SolveNorettings.isMQTTPOSPOSParentMode)
                {
                    var dbName = SolveNorettings.DBName;
                    // This reloads Groups from the OBLAREX store and, when the argument is null,
                    // TitleTableList too.
                    var resObj = await HandlePublishTopicSyncSettings(titleTableList);
                    string _topic = "oblarex/v1/restaurant/table/all";
                    OnMQTTPOSPOSRestaurantPublish(_topic, resObj, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce);

                    // Uses the same "-1" rule as the private-mode sync to add an empty
                    // "table/active" message.
                    if (!string.IsNullOrWhiteSpace(Utility.Instance.latestTableNo) && Utility.Instance.latestTableNo.Equals("-1"))
                    {
                        var ticketId = Utility.Instance.GetTicketID();
                        var tableActiveFront = new InfoResponseMQTTList<PauseSale>()
                        {
                            _id = "",
                            success = 1,
                            platform = "windows",
                            version = Utility.Instance.Version,
                            device_name = SolveNorettings.DeviceName,
                            data = new List<PauseSale>(),
                            dbname = SolveNorettings.DBName,
                            message = "",
                            ticket_id = ticketId
                        };
                        _topic = "oblarex/v1/restaurant/table/active";
                        OnMQTTPOSPOSRestaurantPublish(_topic, tableActiveFront, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce);
                    }
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
            }
        }
        #endregion

        #region POS KITCHEN RELATED
        /// <summary>
        /// Refreshes the view model's SolveNorettings from the shared Utility.Instance copy. The
        /// alert in the catch block is not awaited.
        /// </summary>
        private void UpdateKitchenDisplaySettings()
        {
            try
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
            }
        }
        #endregion POS KITCHEN RELATED

        #region Common MQTT
        /// <summary>
        /// Publishes on the OBLAREX client. If that client is missing or disconnected, or the
        /// payload is null, the message is dropped silently. The retain flag is always false. Any
        /// exception is logged and shown in a dialog.
        /// </summary>
        private async void OnMQTTPOSPOSCommonPublish<T>(string topic, T rawPayload, MQTTnet.Protocol.MqttQualityOfServiceLevel qos = MQTTnet.Protocol.MqttQualityOfServiceLevel.ExactlyOnce)
        {
            try
            {
                if (_mqttOblaRexClient != null && _mqttOblaRexClient.IsConnected && rawPayload != null)
                {
                    // A payload whose runtime type is string is sent unchanged. Anything else is
                    // JSON-serialized with Newtonsoft, so an anonymous object such as new {
                    // isConnected = true } becomes {"isConnected":true}.
                    var payload = rawPayload.GetType().Name.Equals("String") ? rawPayload as string : Newtonsoft.Json.JsonConvert.SerializeObject(rawPayload);
                    var message = new MQTTnet.MqttApplicationMessageBuilder()
                    .WithTopic(topic)
                    .WithPayload(payload)
                    .WithQualityOfServiceLevel(qos)
                    .WithRetainFlag(false)
                    .Build();
                    await _mqttOblaRexClient.EnqueueAsync(message);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Publishes on the restaurant client under the "pp_restaurant/&lt;DBName&gt;/" prefix. It
        /// retains by default, and alerts on failure only when ignoreAlert is false, which is not
        /// the default. If the client is not connected or the payload is null, nothing is sent.
        /// </summary>
        private async void OnMQTTPOSPOSRestaurantPublish<T>(string _topic, T rawPayload, MQTTnet.Protocol.MqttQualityOfServiceLevel qos = MQTTnet.Protocol.MqttQualityOfServiceLevel.ExactlyOnce, bool retain = true, bool ignoreAlert = true)
        {
            try
            {
                if (_mqttRestaurantClient != null && _mqttRestaurantClient.IsConnected && rawPayload != null)
                {
                    // Serialization runs before the DBName check, so a serialization error is
                    // logged even when DBName is blank.
                    var payload = rawPayload.GetType().Name.Equals("String") ? rawPayload as string : Newtonsoft.Json.JsonConvert.SerializeObject(rawPayload);
                    var dbName = SolveNorettings.DBName;

                    // A blank DBName returns without publishing and without logging anything.
                    if (string.IsNullOrWhiteSpace(dbName))
                    {
                        return;
                    }
                    // The prefix is stripped and then added back, so callers may pass a topic with
                    // or without it and never get it twice. With DBName "shop1",
                    // "oblarex/table/all" and "pp_restaurant/shop1/oblarex/table/all" both
                    // become "pp_restaurant/shop1/oblarex/table/all".
                    var otherTopic = _topic.Replace("pp_restaurant/" + dbName + "/", "");
                    _topic = "pp_restaurant/" + dbName + "/" + otherTopic;
                    var message = new MQTTnet.MqttApplicationMessageBuilder()
                    .WithTopic(_topic)
                    .WithPayload(payload)
                    .WithQualityOfServiceLevel(qos)
                    .WithRetainFlag(retain)
                    .Build();
                    await _mqttRestaurantClient.EnqueueAsync(message);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                if (!ignoreAlert)
                {
                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
                }
            }
        }
        #endregion MQTT Common

        #region MQTT KITCHEN DISPLAY
        /// <summary>
        /// Maps group names onto the order tables, then publishes only the inner
        /// KitchenDisplayActivity; the ShowId wrapper is not sent. The channel is chosen from the
        /// SolveNorettings parent-mode flags, with private mode taking priority. If neither flag is
        /// set, nothing is published.
        /// </summary>
        private void HandlePublishKitchenOrderTables(string topic, InfoResponseMQTTKitchenDisplay body)
        {
            try
            {
                // A mapping failure is logged and the orders are still published without the
                // mapped names.
                HandleMappingGroupName(Groups, TitleTableList, body.KitchenDisplayActivity.order_tables);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
            if (SolveNorettings.isMQTTPrivateParentMode)
            {
                // Kitchen orders use AtLeastOnce, while the status replies elsewhere in this file
                // use AtMostOnce.
                _restaurantService.PublishMessage(topic, body.KitchenDisplayActivity, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce);
            }
            else if (SolveNorettings.isMQTTPOSPOSParentMode)
            {
                OnMQTTPOSPOSRestaurantPublish(topic, body.KitchenDisplayActivity, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce);
            }
        }

        /// <summary>
        /// Sends each kitchen display its full order list on
        /// "oblarex/kitchen/&lt;ShowId&gt;/order_all". Two displays "k1" and "k2" produce two
        /// messages. It runs only when the restaurant feature is on, the list is not null, and
        /// either mode is active.
        /// </summary>
        private void MQTTPublishKitchenOrderAll(List<KitchenDisplayData> kitchenDisplayList)
        {
            if (SolveNorettings.isEnableRestaurant && kitchenDisplayList != null)
            {
                bool isPrivateMode = GetIsPrivateMode();
                bool isOBLAREXMode = GetIsOBLAREXMode();
                // This mode check only gates the loop. The actual channel is decided later in
                // HandlePublishKitchenOrderTables by the parent-mode flags.
                if (isPrivateMode || isOBLAREXMode)
                {
                    for (int i = 0; i < kitchenDisplayList.Count; i++)
                    {
                        KitchenDisplayData d = kitchenDisplayList[i];
                        KitchenDisplayActivity body = new KitchenDisplayActivity()
                        {
                            version = 1,
                            interactive = true,
                            activity = "kitchen",
                            order_tables = d.KitchenDisplayOrderTables
                        };
                        var topic = "oblarex/kitchen/" + d.ShowId + "/order_all";
                        InfoResponseMQTTKitchenDisplay response = new InfoResponseMQTTKitchenDisplay()
                        {
                            KitchenDisplayActivity = body,
                            ShowId = d.ShowId
                        };
                        HandlePublishKitchenOrderTables(topic, response);
                    }
                }
            }
            
        }
        #endregion MQTT KITCHEN DISPLAY
    }
}
