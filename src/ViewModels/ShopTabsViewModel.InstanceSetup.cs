/*
 * Builds the shop tab view model's starting state in one fixed sequence. Flags and resource files
 * come first, then empty collections, commands, events, font scales, the customer display check,
 * settings loads, a network check, and finally timers and cash drawer sync. Each stage's elapsed
 * time is logged. The order sticker setting loads asynchronously, so it can still be pending when
 * the sequence finishes.
 */
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using solbeto.Model;
using solbeto.Helper;
using MaterialDesignThemes.Wpf;
using MQTTnet.Server;
using solbeto.Converter;
using solbeto.Views;
using Serilog;
using System.Diagnostics;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Runs every setup stage in order on the calling thread. Each stage is timed separately,
        /// and the whole run is timed by a second stopwatch.
        /// </summary>
        public void InitInstance()
        {
            var overallSw = Stopwatch.StartNew();
            // This stopwatch is restarted before each stage, so every log entry reports only that
            // stage's milliseconds, not a running total.
            var stepSw = Stopwatch.StartNew();
            Log.Information("InitInstance: start");
            // These four flags start as true on every initialization, before any settings are
            // loaded.
            isScanBarcodeContinue = true; //by default is true
            isShowPromotionFilter = true;
            isShowDiscountCouponFilter = true;
            isShowSearchTextBox = true;

            stepSw.Restart();
            InitialLoadResourceFiles();
            Log.Information("InitInstance: InitialLoadResourceFiles done in {Ms} ms", stepSw.ElapsedMilliseconds);

            stepSw.Restart();
            // Runs after the resource files are loaded and before commands and events are set up,
            // so the empty collections exist by the time those later stages run.
            InitailListOrCollection();
            Log.Information("InitInstance: InitailListOrCollection done in {Ms} ms", stepSw.ElapsedMilliseconds);

            stepSw.Restart();
            InitialDelegateCommand();
            Log.Information("InitInstance: InitialDelegateCommand done in {Ms} ms", stepSw.ElapsedMilliseconds);

            stepSw.Restart();
            InitialEvents();
            Log.Information("InitInstance: InitialEvents done in {Ms} ms", stepSw.ElapsedMilliseconds);

            stepSw.Restart();
            InitFontScaleList();
            Log.Information("InitInstance: InitFontScaleList done in {Ms} ms", stepSw.ElapsedMilliseconds);

            stepSw.Restart();
            CheckShowCustomerDisplayLCD(true);
            Log.Information("InitInstance: CheckShowCustomerDisplayLCD done in {Ms} ms", stepSw.ElapsedMilliseconds);

            stepSw.Restart();
            // All eight update calls share one timing segment. UpdateOrderStickerSettings returns
            // at its first await, so this segment does not include its database query.
            UpdateShopSettings();
            UpdateMQTTSettingName(); //apply mqtt setting
            UpdateCCTVSettings();
            UpdateSolveNorettings();
            UpdatePrinterSettings();
            UpdateMQTTConnectedStatus("UpdateSettings");
            // The MQTT client list starts from an empty list rather than carrying over any earlier
            // client status.
            UpdateMQTTClientList(new List<MqttClientStatus>());
            UpdateOrderStickerSettings();
            Log.Information("InitInstance: Update* settings done in {Ms} ms", stepSw.ElapsedMilliseconds);

            // The online flag comes from a single check here. Later changes arrive through the
            // NetworkAvailabilityChanged handler. That event is static, so the subscription holds
            // a reference to this instance until it is removed.
            isOnline = DetectedConnectInternet.IsConnectedToInternet();
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += new System.Net.NetworkInformation.NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);

            stepSw.Restart();
            // The timers and the cash drawer sync start only after collections and settings are in
            // place, as the last group of steps.
            DispatcherTimerEDCConnected();
            DispatcherTimerLastUpdate();
            DispatcherTimerReceiptDateTime();
            DispatcherTimerPrintQRCodeEMenu();
            DispatcherTimerKitchenPauseSale();
            DispatcherTimerMoveFileCCTV();
            DispatcherTimerSendNotifyLine();
            DispatcherTimeoutMqtt();
            DispatcherTimeoutNextPromotion();
            DispatcherTimeoutExpirePromotion();
            DispatcherTimerCheckResouceRAM();
            StartSyncCashDrawerHistory();
            Log.Information("InitInstance: timers + sync started in {Ms} ms", stepSw.ElapsedMilliseconds);

            // The version is copied from the Utility singleton once and is not refreshed later in
            // this method.
            Version = Utility.Instance.Version;

            overallSw.Stop();
            Log.Information("InitInstance: total finished in {Ms} ms", overallSw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Declared async void, so the caller cannot await it. InitInstance continues at once, and
        /// the setting is assigned whenever the SQLite query completes.
        /// </summary>
        private async void UpdateOrderStickerSettings()
        {
            // The singleton reference is taken before the await, so the result is written to this
            // same instance when the query returns.
            var installed = Utility.Instance;
            installed.OrderStickerSetting = await DatabaseServices.SQLiteHelper.Instance.GetOrderStickerSetting();
        }

        /// <summary>
        /// Gives each list, dictionary and collection a new empty instance. Anything these
        /// properties held before is dropped, so calling this again resets all of them.
        /// </summary>
        private void InitailListOrCollection()
        {
            PrinterList = new List<Printer>();
            KitchenDisplayList = new List<KitchenDisplayData>();
            TitleTableList = new List<PauseSale>();
            StaffList = new List<Staff>();
            CategoryList = new ObservableCollection<Category>();
            MemberList = new List<Member>();
            OrderProductList = new ObservableCollection<Product>();
            ProductGroupList = new ObservableCollection<ProductGroup>();
            OrderProductListForNotiConverter = new ObservableCollection<Product>();
            DiscountExtraList = new ObservableCollection<DiscountExtra>();
            DiscountPromotionList = new List<DiscountExtra>();
            DiscountCouponList = new List<DiscountExtra>();
            PromotionCouponDicts = new Dictionary<string, string>();
            PromotionList = new List<Promotion>();
            // The view wraps this specific PromotionList instance. If PromotionList is later
            // assigned a new list, the view still shows the old one unless it is rebuilt as well.
            PromotionListCollectionView = new ListCollectionView(PromotionList);
            PointHistoryList = new List<MemberPointHistory>();
            CustomerDisplayData = new CurrentOrder();
            TmpPauseSale = new PauseSale();
            // OrderedDictionary is non-generic: it keeps insertion order and allows lookup by key
            // or index, with untyped keys and values.
            OrderDict = new OrderedDictionary();
            MyMessageQueue = new SnackbarMessageQueue();
            ToppingList = new List<ProductTopping>();
            ToppingDict = new Dictionary<string, List<ProductTopping>>();
            RelationPriceParentDict = new Dictionary<string, string>();
            RelationPriceDict = new Dictionary<string, List<RelationPriceProduct>>();
            note_in_receipt = new List<string>();
            HeaderTabControlList = new ObservableCollection<Shop>();
            BranchList = new ObservableCollection<Shop>();
            MQTTNotificationList = new ObservableCollection<MQTTNotification>();
            PrintQRCodeEMenus = new List<QRCodeEMenu>();
            PauseSales = new List<PauseSale>();
            MoveFileCCTVList = new List<StringData>();
            KitchenPauseSales = new List<KitchenPauseSale>();
            CategoryDict = new Dictionary<string, List<Category>>();
            KitchenDisplayGroupDict = new Dictionary<string, List<string>>();
            PackageNearExpiry = new ObservableCollection<ShopMainPackageData>();
            PackageExpired = new ObservableCollection<ShopMainPackageData>();
            LastDataForOrderList = new List<Product>();
            BankAccountList = new List<BankAccount>();
            CreditCardList = new List<CreditCard>();
            OnlinePaymentList = new List<OnlinePayment>();
            BankList = new List<Bank>();
            FoodDeliveryList = new List<FoodDelivery>();
            EDCPaymentList = new List<EDCPayment>();
            ExchangeRates = new List<ExchangeRateData>();
            DiscountPromotions = new ObservableCollection<DiscountExtra>();
        }
    }
}
