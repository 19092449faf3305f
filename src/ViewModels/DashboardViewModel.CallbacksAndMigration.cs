/*
 * Handles the dashboard's MQTT callbacks, the one-time local database schema migration, and a few
 * dashboard helpers. Queue-display data arrives through ReceiveQueueDisplayAll, is saved in the
 * extra settings, and is later republished as a retained message by OnMQTTQueueDisplayPublish.
 * UpdateMQTTConnectedStatus sets the shared connection flags on Utility.Instance for whichever
 * broker mode is active, and on connect republishes every retained topic so subscribers get the
 * current state. CreateTableSQLiteIfNotExists upgrades the SQLite schema step by step from the
 * stored version, then moves any paused sales and offline transactions left in the Realm database
 * into SQLite after a one-time file backup. Private mode is always checked before the
 * GetIsOBLAREXMode/POSPOS mode, so when both report true only the private branch runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Shapes;
using solbeto.DatabaseServices;
using solbeto.ViewModels;
using solbeto.Views;
using Prism.Commands;
using solbeto.Converter;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System.Printing;
using System.Windows.Media.Effects;
using System.Diagnostics.Eventing.Reader;
using System.Windows.Media.Media3D;
using System.Windows.Interop;
using ZXing;
using System.Windows.Media.TextFormatting;
using Prism.Ioc;
using System.Windows.Media.Converters;
using LibVLCSharp.Shared;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Label = System.Windows.Controls.Label;
using ListBox = System.Windows.Controls.ListBox;
using Orientation = System.Windows.Controls.Orientation;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using CheckBox = System.Windows.Controls.CheckBox;
using IOPath = System.IO.Path;
using MQTTnet.Protocol;
using Serilog;
using Newtonsoft.Json;
using Dapper;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace solbeto.ViewModels
{
    public partial class DashboardViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Expiry date bound to the view; SetProperty raises PropertyChanged only when the new
        /// value differs from the stored one.
        /// </summary>
        public DateTime MAExpireDate
        {
            get => _maExpireDate;
            set => SetProperty(ref _maExpireDate, value);
        }

        public bool isWarningMAExpire
        {
            get => _isWarningMAExpire;
            set => SetProperty(ref _isWarningMAExpire, value);
        }

        public bool isMAExpire
        {
            get => _isMAExpire;
            set => SetProperty(ref _isMAExpire, value);
        }

        #region CallBacks
        /// <summary>
        /// Receives the paused-sale (table) count and stores it on the shared Utility instance,
        /// where other screens can read it.
        /// </summary>
        private void OnReceiveTableCount(int count)
        {
            Utility.Instance.PauseSaleCount = count;
        }

        /// <summary>
        /// Stores received queue-display data in ExtraSettings.queueDisplayHistory so it
        /// survives a restart. Skipped while ShopTabsView is shown and for data older than
        /// the stored queue counter.
        /// </summary>
        private async void ReceiveQueueDisplayAll(QueueDisplayData data)
        {
            // This is async void, so any exception not caught here would go to the dispatcher; the
            // catch logs it instead.
            try
            {
                bool isScreenSaveron = _regionManager.Regions["ContentRegion"].Views.Any(view => view is ShopTabsView);
                if (isScreenSaveron) return;
                // Falls back to a fresh ExtraSettings when none is loaded, so the counter
                // comparison below has an object to read from.
                var extraSettings = SolveNorettings.ExtraSettingsObj ?? new ExtraSettings();
                // Only strictly older data is dropped: with a stored counter of 12, an incoming 11
                // returns here, while 12 or 13 replaces the stored history.
                if (data.queueCounter < extraSettings.queueDisplayHistory.queueCounter) return;
                extraSettings.queueDisplayHistory = data;
                SolveNorettings.ExtraSettingsObj = extraSettings;

                // Persists the serialized extra-settings field so the queue history can be
                // restored after a restart.
                await SQLiteHelper.Instance.UpdateField("extraSettings", SolveNorettings.extraSettings);
                // Copies the new history onto the Utility instance's settings object so code
                // reading Utility sees the same queue data.
                Utility.Instance.SolveNorettings.ExtraSettingsObj.queueDisplayHistory = SolveNorettings?.ExtraSettingsObj?.queueDisplayHistory;
                Utility.Instance.IncreaseStatCount(StatCountKey.op_queue_display);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, "Error saving queue display data: " + ex.Message);
            }
        }

        /// <summary>
        /// User clicked Speak on a queue row. The queue number is published on a
        /// dedicated speak topic so that every subscribed display can announce it.
        /// QoS 2 + retain so a late-started display still picks up the request.
        /// </summary>
        private void OnMQTTQueueDisplaySpeakRequestEvent(string queueNumber)
        {
            try
            {
                // The topic is fixed and not scoped by database name, so all displays on the
                // broker share it.
                string topic = $"oblarex/v1/queue_display/speak";
                _restaurantService.PublishMessage(topic, queueNumber, MqttQualityOfServiceLevel.ExactlyOnce, true);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, "DashboardViewModel: Error publishing queue display speak " + queueNumber);
            }
        }

        private void OnMQTTQueueDisplayPublish()
        {
            try
            {
                // Reads the stored history that ReceiveQueueDisplayAll saved; nothing is published
                // unless the client is connected and the queue system is enabled.
                var extra = SolveNorettings.ExtraSettingsObj;
                bool isEnableQueueSystem = extra.isEnableQueueSystem;
                if (_restaurantService.IsClientConnected() && isEnableQueueSystem)
                {
                    var payload = extra.queueDisplayHistory;
                    // No history has been received yet, so there is nothing to republish.
                    if (payload == null) return;
                    // Refresh prefix at publish time in case the user changed the setting
                    // mid-shift — external displays pick it up without restart.
                    string prefix = Utility.Instance.SolveNorettings.ExtraSettingsObj.queueBarcodePrefix;
                    // The prefix is written into the stored history object itself before
                    // publishing; an empty or whitespace prefix becomes "PQ".
                    payload.queueBarcodePrefix = string.IsNullOrWhiteSpace(prefix) ? "PQ" : prefix;
                    string topic = $"oblarex/v1/queue_display/all_queues";
                    // Retained with ExactlyOnce, so a display that subscribes later receives the
                    // last full queue list from the broker.
                    _restaurantService.PublishMessage(topic, payload, MqttQualityOfServiceLevel.ExactlyOnce, true);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, "DashboardViewModel: Error publishing queue display data");
            }
        }

        /// <summary>
        /// Private mode takes precedence. OBLAREX publishing runs only when private mode is off.
        /// </summary>
        private async void OnMQTTSettingsUpdate()
        {
            try
            {
                // Total paused-sale count, published as plain text on the retained total topic in
                // either mode.
                var total = await Helper.PauseSaleHelper.Instance.Count();
                string topicSummaryTotal = $"oblarex/v1/restaurant/summary/total";
                if (SolveNorettings.isEnableMQTTPrivate)
                {
                    // Private mode republishes the settings sync and queue display through the
                    // restaurant service before the total.
                    OnMQTTPrivatePublishTopicSyncSettings();
                    OnMQTTQueueDisplayPublish();
                    _restaurantService.PublishMessage(topicSummaryTotal, $"{total}", MqttQualityOfServiceLevel.AtLeastOnce, true);
                }
                else if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    // The POSPOS branch publishes settings and the total through its own client;
                    // the queue display is not republished here.
                    OnMQTTPOSPOSPublishTopicSyncSettings();
                    OnMQTTPOSPOSRestaurantPublish(topicSummaryTotal, $"{total}", MqttQualityOfServiceLevel.AtLeastOnce, true);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }
        

        private void SendNotificationToClientDevice(List<MQTTNotification> body)
        {
            // The notification topic includes the database name, so each shop's devices only see
            // their own notifications.
            string dbname = SolveNorettings.DBName;
            string topic = $"oblarex/noti/{dbname}/general";

            bool isPrivateMode = GetIsPrivateMode();
            if (isPrivateMode)
            {
                // Retained, so a device connecting later receives the most recent list; in any
                // other mode nothing is sent.
                _restaurantService.PublishMessage(topic, body, MqttQualityOfServiceLevel.AtLeastOnce, true);
            }
        }

        private void ShowUpgradePackage(string message)
        {
            // Invoke runs the dialog on the UI thread and blocks the caller until the lambda
            // finishes, which lets MQTT callbacks on worker threads call this.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // The callback opens the package page only when the user confirms; any failure
                    // showing the dialog is swallowed so the caller is not interrupted.
                    Utility.Instance.ShowLimitPackageDialogAsync($"{"DialogPleaseUpgradePackage".Translate()} {message}", "UpgradePackage".Translate() ?? "", "RootDialogHost", (result) =>
                    {
                        if (result)
                        {
                            Utility.OpenUrl("https://go.oblarex.example/core/package");
                        }
                    });
                }
                catch (Exception) { }
            });
        }

        private async void UpdateMQTTConnectedStatus(string status)
        {
            // Only "Connected", "Stop" and "Disconnected" are handled; any other status string
            // changes nothing.
            switch (status)
            {
                case "Connected":
                    // Private mode is checked first; the GetIsOBLAREXMode branch sets its flags
                    // only when private mode is off.
                    bool isPrivateMode = GetIsPrivateMode();
                    bool isOBLAREXMode = GetIsOBLAREXMode();
                    if (isPrivateMode)
                    {
                        Utility.Instance.isMqttPrivateConected = true;
                        Utility.Instance.isMqttClientStarted = true;
                    }
                    else if (isOBLAREXMode)
                    {
                        Utility.Instance.isMqttOBLAREXConected = true;
                        Utility.Instance.isMqttSOLVENORtarted = true;
                    }

                    // After a (re)connect, every retained state is republished in turn: paused
                    // sales, kitchen orders, settings sync, queue display and recent
                    // notifications, so subscribers are brought up to date.
                    MQTTPublishPauseSaleAll();

                    var kitchenDisplayTemplates = await SQLiteHelper.Instance.GetKitchenDisplayFullAllAsync();

                    MQTTPublishKitchenOrderAll(kitchenDisplayTemplates);
                    OnMQTTPrivatePublishTopicSyncSettings();
                    OnMQTTQueueDisplayPublish();
                    OnMQTTPOSPOSPublishTopicSyncSettings();
                    await LoadNotificationToClientDevice();
                    break;
                case "Stop":
                    // "Stop" clears both the connected and started flags of the active mode.
                    bool isStopPrivateMode = GetIsPrivateMode();
                    bool isStopOBLAREXMode = GetIsOBLAREXMode();

                    if (isStopPrivateMode)
                    {
                        Utility.Instance.isMqttPrivateConected = false;
                        Utility.Instance.isMqttClientStarted = false;
                    }
                    else if (isStopOBLAREXMode)
                    {
                        Utility.Instance.isMqttOBLAREXConected = false;
                        Utility.Instance.isMqttSOLVENORtarted = false;
                    }
                    break;
                case "Disconnected":
                    // "Disconnected" clears only the connected flag and leaves the started flag
                    // set, which separates a dropped connection from a stopped client.
                    bool isDisconnectedPrivateMode = GetIsPrivateMode();
                    bool isDisconnectedOBLAREXMode = GetIsOBLAREXMode();
                    if (isDisconnectedPrivateMode)
                    {
                        Utility.Instance.isMqttPrivateConected = false;
                    }
                    else if (isDisconnectedOBLAREXMode)
                    {
                        Utility.Instance.isMqttOBLAREXConected = false;
                    }
                    break;
            }
        }

        private async Task LoadNotificationToClientDevice()
        {
            try
            {
                // Reads all stored notifications, then keeps only those from the last 30 minutes.
                List<MQTTNotification> notiList = await SQLiteHelper.InstanceCustoms.GetMQTTNotificationList();

                var rawNotiList = notiList.Where(item =>
                {
                    // The timestamp string is parsed as a Unix timestamp; a value that does not
                    // parse throws and is logged by the catch below, and nothing is sent.
                    DateTime dateTime = Utility.Instance.UnixTimeStampToDateTime(double.Parse(item.timestamp));
                    var timeSpan = DateTime.Now - dateTime;
                    var timeMisisonMunites = timeSpan.TotalMinutes;

                    // Example: a notification 45 minutes old is dropped, one 10 minutes old is
                    // kept.
                    return timeMisisonMunites < 30;
                }).ToList();
                // Ordered newest first by the timestamp text before being sent as one list.
                var notiGroupByDesc = rawNotiList.OrderByDescending(item => item.timestamp).ToList();

                SendNotificationToClientDevice(notiGroupByDesc);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// In private mode the realtime summary goes to the v1 topic, the older topic, or both,
        /// depending on the two version flags. The totals always go to both topics. In OBLAREX
        /// mode only the v1 topics are used.
        /// </summary>
        private async Task HandleMQTTPublishTopicSummary(InfoResponseMQTTList<PauseSale> response)
        {
            // The summary rows come from GetSummaryAll, while the totals below count
            // response.data, so the two can come from different sources.
            bool isPrivateMode = GetIsPrivateMode();
            bool isOBLAREXMode = GetIsOBLAREXMode();
            var list = await Helper.PauseSaleHelper.Instance.GetSummaryAll();

            // ticket_id is copied from the incoming response so the receiver can match this
            // summary to its request.
            InfoResponseMQTTList<PauseSaleForSummaryTopic> ordertableSummary = new InfoResponseMQTTList<PauseSaleForSummaryTopic>()
            {
                _id = "",
                success = 1,
                platform = "windows",
                version = Utility.Instance.Version,
                device_name = SolveNorettings.DeviceName,
                data = list,
                dbname = SolveNorettings.DBName,
                message = "",
                ticket_id = response.ticket_id
            };
            if (isPrivateMode)
            {
                if (Utility.Instance.isMQTTNewVersion)
                {
                    string topicSummary = $"oblarex/v1/restaurant/summary/realtime";
                    // Realtime summaries are not retained; only the totals below are kept by the
                    // broker.
                    _restaurantService.PublishMessage(topicSummary, ordertableSummary, MqttQualityOfServiceLevel.AtLeastOnce, false);
                }

                if (Utility.Instance.isMQTTOldVersion)
                {
                    string topicSummaryOld = $"oblarex/restaurant/summary/realtime";
                    _restaurantService.PublishMessage(topicSummaryOld, ordertableSummary, MqttQualityOfServiceLevel.AtLeastOnce, false);
                }

                string topicSummaryTotal = $"oblarex/v1/restaurant/summary/total";
                // The total is the count of response.data as text, e.g. seven paused sales publish
                // "7", retained on both the v1 and the older topic.
                _restaurantService.PublishMessage(topicSummaryTotal, $"{response.data.Count}", MqttQualityOfServiceLevel.AtLeastOnce, true);

                string topicSummaryTotalOld = $"oblarex/restaurant/summary/total";
                _restaurantService.PublishMessage(topicSummaryTotalOld, $"{response.data.Count}", MqttQualityOfServiceLevel.AtLeastOnce, true);
            }
            else if(isOBLAREXMode)
            {
                string topicSummary = $"oblarex/v1/restaurant/summary/realtime";
                OnMQTTPOSPOSRestaurantPublish(topicSummary, ordertableSummary, MqttQualityOfServiceLevel.AtLeastOnce, false);

                string topicSummaryTotal = $"oblarex/v1/restaurant/summary/total";
                OnMQTTPOSPOSRestaurantPublish(topicSummaryTotal, $"{response.data.Count}", MqttQualityOfServiceLevel.AtLeastOnce, true);
            }
        }
        #endregion

        private bool OnCanGotoShopTabsPage()
        {
            // Used as a command's can-execute check: navigation to the shop tabs page is blocked
            // while loading is shown.
            return !isLoading;
        }

        private void UpdateTemplatePauseSale()
        {
            // Re-points the view model's settings to the shared Utility settings object, so later
            // reads see its current values.
            SolveNorettings = Utility.Instance.SolveNorettings;
        }

        #region Migration task        

        private void BackupFileForMigration()
        {
            try
            {
                // The database files live in a fixed folder under the user's LocalApplicationData.
                string systemPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + $"\\OBLAREX";
                string dbPath = systemPath + $"\\{SolveNorettings.DBName}.realm";
                string dbPathLatest = systemPath + $"\\{SolveNorettings.DBName}-Backup.realm";
                if (File.Exists(dbPath))
                {
                    // An existing backup is never overwritten, so the first copy taken before
                    // migration is kept across later runs.
                    if (File.Exists(dbPathLatest))
                    {
                        return;
                    }

                    File.Copy(dbPath, dbPathLatest);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        // Defer DB compaction so it doesn't run on the user's critical path.
        // Schedules a single background task that waits a minute for the
        // POS UI to settle before checking whether compaction is warranted.
        // Guarded by an int flag so repeated calls can't stack multiple
        // background compaction tasks.
        private static void ScheduleBackgroundDbCompaction()
        {
            // CompareExchange returns the prior value; only the first caller sees 0.
            if (System.Threading.Interlocked.CompareExchange(ref _compactScheduled, 1, 0) != 0) return;

            // CompactionDeferSeconds sets the delay; the log shows it so the scheduled run can be
            // matched to the later compaction.
            Serilog.Log.Information("DB compaction scheduled to run in {Sec}s (background).", CompactionDeferSeconds);
            _ = Task.Run(async () =>
            {
                try
                {
                    // The delay runs on a thread-pool task, so the caller returns at once.
                    await Task.Delay(TimeSpan.FromSeconds(CompactionDeferSeconds));
                    await SQLiteHelper.Instance.CompactIfNeeded();
                }
                finally
                {
                    // Clearing the flag in finally, even after a failed compaction, lets a later
                    // call schedule a new run once this one ends.
                    System.Threading.Interlocked.Exchange(ref _compactScheduled, 0);
                }
            });
        }

        private async void CreateTableSQLiteIfNotExists()
        {
            // The stopwatch times the whole migration, and the elapsed time is logged both on
            // success and in the failure log.
            var migSw = System.Diagnostics.Stopwatch.StartNew();
            Serilog.Log.Information("CreateTableSQLiteIfNotExists: start");
            try
            {
                // Each block below runs when the stored version is lower than its threshold, so an
                // old database passes through every later step in order. Example: version 50 skips
                // 1, 2, 25 and 28, then runs 66, 94, 97, 98, 99, 100 and 101, ending at 101.
                var currentVersion = await PauseSaleHelper.Instance.Version();
                Serilog.Log.Information("CreateTableSQLiteIfNotExists: current schema version={Version}", currentVersion);

                // A new database reports a version below 1 and so runs every block from table
                // creation onward.
                if (currentVersion < 1)
                {
                    await PauseSaleHelper.Instance.SetVersion(1);
                    await PauseSaleHelper.Instance.CreateTable();
                    await TransactionHelper.Instance.CreateTable();
                }

                if (currentVersion < 2)
                {
                    await PauseSaleHelper.Instance.SetVersion(2);
                    await SQLiteHelper.InstanceCustoms.CreateCategoryTable();
                    await SQLiteHelper.InstanceCustoms.CreateSpecificPrintingCategoryTable();
                    await SQLiteHelper.InstanceCustoms.CreateKitchenDisplay();
                    await SQLiteHelper.InstanceCustoms.CreateKitchenDisplayOrderTable();
                    await SQLiteHelper.InstanceCustoms.CreateOrderLines();
                    await SQLiteHelper.InstanceCustoms.CreateOrderAlert();
                }
                if (currentVersion < 25)
                {
                    await PauseSaleHelper.Instance.SetVersion(25);
                    await SQLiteHelper.InstanceCustoms.CreateMQTTNotification();
                }
                if (currentVersion < 28)
                {
                    await PauseSaleHelper.Instance.SetVersion(28);
                    await SQLiteHelper.InstanceCustoms.MigrateMQTTNotificationRemoveVerNotNull();
                }
                if (currentVersion < 66)
                {
                    await PauseSaleHelper.Instance.SetVersion(66);
                    await SQLiteHelper.InstanceCustoms.CreateCCTVHistoryTable();
                    await SQLiteHelper.InstanceCustoms.CreateFingerPrintsTable();
                }
                if (currentVersion < 94)
                {
                    Serilog.Log.Information("CreateTableSQLiteIfNotExists: migrating to v94 (RepairColumns x5)");
                    await PauseSaleHelper.Instance.SetVersion(94);
                    // RepairColumns is called with each model type and its table name, for all
                    // five tables.
                    await PauseSaleHelper.Instance.RepairColumns<Model.PauseSaleSQLite>("PauseSales");
                    await TransactionHelper.Instance.RepairColumns<Model.TransactionOfflineSQLite>("TransactionOfflines");
                    await SQLiteHelper.InstanceCustoms.RepairColumns<Model.KitchenDisplayDataLite>("KitchenDisplayDatas");
                    await SQLiteHelper.InstanceCustoms.RepairColumns<Model.KitchenDisplayOrderTableLite>("KitchenDisplayOrderTables");
                    await SQLiteHelper.InstanceCustoms.RepairColumns<Model.OrderLinesLite>("OrderLines");
                    Serilog.Log.Information("CreateTableSQLiteIfNotExists: v94 migration done");
                }
                if (currentVersion < 97)
                {
                    Serilog.Log.Information("CreateTableSQLiteIfNotExists: migrating to v97 (re-run RepairColumns to catch post-v94 column additions)");
                    await PauseSaleHelper.Instance.SetVersion(97);
                    // Repeats the v94 column repair for all five tables so databases already at
                    // v94 pick up columns added later.
                    await PauseSaleHelper.Instance.RepairColumns<Model.PauseSaleSQLite>("PauseSales");
                    await TransactionHelper.Instance.RepairColumns<Model.TransactionOfflineSQLite>("TransactionOfflines");
                    await SQLiteHelper.InstanceCustoms.RepairColumns<Model.KitchenDisplayDataLite>("KitchenDisplayDatas");
                    await SQLiteHelper.InstanceCustoms.RepairColumns<Model.KitchenDisplayOrderTableLite>("KitchenDisplayOrderTables");
                    await SQLiteHelper.InstanceCustoms.RepairColumns<Model.OrderLinesLite>("OrderLines");
                    Serilog.Log.Information("CreateTableSQLiteIfNotExists: v97 migration done");
                }
                if (currentVersion < 98)
                {
                    await PauseSaleHelper.Instance.SetVersion(98);
                    await SQLiteHelper.InstanceCustoms.CreatePauseSaleProductsTable();
                }
                if (currentVersion < 99)
                {
                    await PauseSaleHelper.Instance.SetVersion(99);
                    // Only the offline transactions table is repaired again at v99.
                    await TransactionHelper.Instance.RepairColumns<Model.TransactionOfflineSQLite>("TransactionOfflines");
                }

                if (currentVersion < 100)
                {
                    // Versions 100 and 101 only record the version number; no schema work is done
                    // for them.
                    await PauseSaleHelper.Instance.SetVersion(100);
                }

                if (currentVersion < 101)
                {
                    await PauseSaleHelper.Instance.SetVersion(101);
                }

                // Runs on every start, whatever the version: paused products and the sticker
                // setting are loaded into Utility for the session.
                var TempPauseSaleProduct = await SQLiteHelper.InstanceCustoms.GetPauseSaleProducts();
                Utility.Instance.SetPausedProducts(TempPauseSaleProduct);

                var orderStickerSetting = await SQLiteHelper.Instance.GetOrderStickerSetting();
                // The first run creates and saves a default sticker setting so later reads of
                // Utility.Instance.OrderStickerSetting do not see null.
                if (orderStickerSetting == null)
                {
                    orderStickerSetting = new OrderStickerSetting();
                    await SQLiteHelper.Instance.SetOrderStickerSetting(orderStickerSetting);
                }

                Utility.Instance.OrderStickerSetting = orderStickerSetting;

                // Paused sales still held in Realm are copied into SQLite inside one transaction,
                // after the Realm file is backed up.
                int iCount = _realmManager.GetPauseSaleCount();
                if (iCount > 0)
                {
                    BackupFileForMigration();

                    var pauseSaleRealmList = _realmManager.GetPauseSaleAll();
                    var trans = PauseSaleHelper.Instance.GetDBTransaction();
                    try
                    {
                        await PauseSaleHelper.Instance.AddList(pauseSaleRealmList, trans);
                        trans.Commit();
                        // Realm rows are removed only after the SQLite commit succeeds; on failure
                        // the transaction is rolled back and the Realm data stays for the next
                        // start to retry.
                        _realmManager.RemovePauseSaleAll();
                    }
                    catch (Exception ex)
                    {
                        trans.TryRollback(_logError);
                        _logError.Error(ex, ex.Message);
                    }
                }
                int iCountOffline = _realmManager.GetTransactionOfflineCount();
                if (iCountOffline > 0)
                {
                    // The same backup call is safe to repeat, since an existing backup file makes
                    // it return without copying.
                    BackupFileForMigration();

                    var transactionOfflineRealmList = _realmManager.GetTransactionOfflineAll();
                    var trans = TransactionHelper.Instance.GetDBTransaction();
                    try
                    {
                        TransactionHelper.Instance.AddTransactionOfflineList(transactionOfflineRealmList, trans);
                        trans.Commit();
                        // As with paused sales, offline transactions leave Realm only after the
                        // SQLite insert has committed.
                        _realmManager.RemoveTransactionOfflineAll();
                    }
                    catch (Exception ex)
                    {
                        trans.TryRollback(_logError);
                        _logError.Error(ex, ex.Message);
                    }
                }
                Serilog.Log.Information("CreateTableSQLiteIfNotExists: finished in {Ms} ms", migSw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                // Logged to both the static Serilog logger and the error logger, with the elapsed
                // time at the point of failure.
                Serilog.Log.Error(ex, "CreateTableSQLiteIfNotExists: failed at {Ms} ms — {Msg}", migSw.ElapsedMilliseconds, ex.Message);
                _logError.Error(ex, ex.Message);
            }
        }

        #endregion

        #region methods
        private void HandleMappingGroupName(List<PauseSaleGroup> groups, List<PauseSale> titleTableList, List<KitchenDisplayOrderTable> kitchenDisplayOrderTables)
        {
            // Returns without changes when the groups or order tables are null.
            if (groups == null || kitchenDisplayOrderTables == null) return; // Guard clause

            kitchenDisplayOrderTables.ForEach(orderTable =>
            {
                // The first group whose table list contains the order table's number wins; a table
                // in two groups gets the earlier group's name.
                var group = groups
                    .Where(item => item.tableNoList != null && item.tableNoList.Any(table_no => table_no == orderTable.table_no))
                    .FirstOrDefault();
                // Order tables matching no group keep their current group_name.
                if (group != null)
                {
                    orderTable.group_name = group.name;
                }
            });
        }

        private async Task BackupAndDeleteKitchenDisplayHistory()
        {
            // Cut-offs are 12 hours ago for order tables and 2 days ago for device rows, formatted
            // as ISO UTC text with a fixed culture so the string does not depend on the machine's
            // calendar or digits.
            var timestamp = DateTime.UtcNow.AddHours(-12).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", new CultureInfo("en-US"));
            var deviceTimestamp = DateTime.UtcNow.AddDays(-2).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", new CultureInfo("en-US"));

            // Order tables older than the 12-hour cut-off are the rows to archive and then delete.
            var orderTableOlds = await SQLiteHelper.Instance.GetKitchenDisplayOrderTablesByTimestamp(timestamp);

            var tranCustoms = SQLiteHelper.InstanceCustoms.GetDBTransaction();
            try
            {
                // Both writes into the customs database share one transaction, so the archive is
                // either complete or not written at all.
                await SQLiteHelper.InstanceCustoms.ReplaceKitchenDisplayList(KitchenDisplayList, tranCustoms);
                await SQLiteHelper.InstanceCustoms.AddKitchenDisplayOrderTableList(orderTableOlds, tranCustoms);
                tranCustoms.Commit();
            }
            catch (Exception ex)
            {
                tranCustoms.TryRollback(_logError);
                _logError.Error(ex, ex.Message);
                // If archiving fails, the method returns before any delete, so no rows are removed
                // without having been copied.
                return;
            }

            var trans = SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                await SQLiteHelper.Instance.DeleteKitchenDisplayByTimestamp(deviceTimestamp, trans);

                // Each archived order table is deleted by the pair of its id and kitchen id.
                var orderTableIds = orderTableOlds
                    .Select(item => new OrderLinesQuery { orderTableId = item.id, kitchenId = item.kitchenId })
                    .ToList();

                await SQLiteHelper.Instance.DeleteKitchenDisplayOrderTableByIds(orderTableIds, trans);
                // Deleting old device rows and archived order tables commits together; a failure
                // rolls back both.
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.TryRollback(_logError);
                _logError.Error(ex, ex.Message);
            }
        }

        private async void OnStopMQTTService()
        {
            // Stops the private server and client, then the POSPOS client, then unsubscribes and
            // stops the restaurant client, each awaited in turn except the unsubscribe call.
            await _restaurantService.StopMQTTPrivateServer();
            await _restaurantService.StopMQTTPrivateClient();
            await OnStopMQTTPOSPOSClient();

            OnMQTTRestaurantUnSubscribeAsync();
            await OnStopMQTTRestaurantClient();
        }
        #endregion

        private async void OnConfirmChangeBranch()
        {
            try
            {
                // The current journal entry picks which dialog host shows the alerts and the
                // confirm dialog.
                Uri pageCurrent = _regionManager.Regions["ContentRegion"].NavigationService.Journal.CurrentEntry.Uri;
                var identifier = pageCurrent.Equals("TimeStampingView") ? "TimeStampingDialogHost" : DASHBOARD_DIALOG_HOST;
                ShowLoading();
                // The shop list is reloaded with the loading overlay shown; a success value of 0
                // is shown as a connection error.
                var response = await _repository.LoadShopListAsync(true);
                HideLoading();
                if (response.success == 0)
                {
                    await Utility.Instance.ShowAlertDialogAsync("", $"เกิดข้อผิดพลาด โปรดตรวจสอบการเชื่อมต่ออินเทอร์เน็ต", "", identifier);
                    return;
                }

                string currentDbName = SolveNorettings.DBName;
                // Another branch counts only if the user has access to it and its dbname differs
                // from the current one, compared by exact, case-sensitive match.
                var hasOtherShops = response.data != null && response.data.Any(shop => shop.is_access && !string.Equals(shop.dbname, currentDbName));

                if (!hasOtherShops)
                {
                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "DialogConfirmChangeBranchEmptyContent".Translate(), "", identifier);
                    return;
                }

                // Only a confirmed dialog continues to OnCheckBeforeChangeBranchAsync; cancelling
                // does nothing.
                Utility.Instance.ShowConfirmDialog("DialogConfirmChangeBranchTitle".Translate() ?? "", "DialogConfirmChangeBranchContent".Translate() ?? "", "DialogConfirmBtn".Translate() ?? "", "DialogCancelBtn".Translate() ?? "", identifier, (result) =>
                {
                    if (result)
                    {
                        OnCheckBeforeChangeBranchAsync();
                    }
                });
            }
            catch (Exception ex)
            {
                // Hides the overlay again in case the exception came after ShowLoading but before
                // HideLoading.
                HideLoading();
                _logError.Error(ex, ex.Message);
            }
        }
    }
}
