/*
 * Drives the dashboard's page switching and its restaurant MQTT link. Button handlers pass their
 * work to per-button debouncer fields, which call the doGoTo methods. Each of those checks that
 * Staff and its employment_type are loaded, then asks the Prism region manager to navigate
 * ContentRegion to ShopTabsView with an InitialPage and, for web pages, a menuPath. The shop route
 * also passes through the lock screen, the kiosk setting overrides and a clock-in check before it
 * reaches that same navigation. OnNavigatedTo reads reopen flags so kiosk or shop mode can resume,
 * and the MQTT connect handler subscribes to topics and announces the connection through the event
 * aggregator.
 */
using LibVLCSharp.Shared;
using Microsoft.AppCenter.Analytics;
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
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using Serilog.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WpfScreenHelper;

namespace solbeto.ViewModels
{
    public partial class DashboardViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Bindable flag set through SetProperty so bound views are notified. OnNavigatedTo sets it
        /// only when the isReloadData navigation parameter is present; otherwise it keeps its
        /// previous value.
        /// </summary>
        public bool isReloadData
        {
            get { return _isReloadData; }
            set
            {
                SetProperty(ref _isReloadData, value);
            }
        }

        #region method

        /// <summary>
        /// Routes to the sales page, checking in this order. Missing staff data aborts with an
        /// alert. An active lock screen hands everything to the LockScreenView dialog. Otherwise
        /// kiosk overrides are applied when asked, and the user goes to ShopTabsView when clock
        /// scheduling is bypassed, admin mode is on, the user is clocked in, or online sales is
        /// off; in every other case the user goes to TimeStampingView. The method is async void, so
        /// callers cannot await it.
        /// </summary>
        private async void doGoToShopTabPage(bool isKioskMode = false)
        {
            Serilog.Log.Information("doGoToShopTabPage: start (kiosk={Kiosk})", isKioskMode);

            // A Staff with no employment_type is treated the same as no Staff at all. The loading
            // flag is cleared before the alert so the indicator does not stay up after the abort.
            if (Staff == null || Staff.employment_type == null)
            {
                Serilog.Log.Warning("doGoToShopTabPage: aborted — Staff or employment_type is null");
                HideLoading();
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "โหลดข้อมูลร้านค้าไม่สำเร็จ กรุณาปิดโปรแกรม และเปิดใหม่อีกครั้ง", "", DASHBOARD_DIALOG_HOST);
                return;
            }

            if (SolveNorettings.isLockScreen)
            {
                // If the lock dialog is already showing, this second request is dropped instead of
                // stacking another dialog.
                if (LockScreenViewModel.IsDialogOpen)
                {
                    return;
                }

                // On OK the callback re-runs this whole method with the same kiosk flag, so every
                // check is repeated; if isLockScreen is still set at that point, the lock dialog
                // is shown again. Any other result only hides the loading indicator.
                _dialogService.ShowDialogSafe("LockScreenView", new DialogParameters(), result =>
                {
                    if (result.Result == ButtonResult.OK)
                    {
                        doGoToShopTabPage(isKioskMode);                        
                    }
                    else
                    {
                        HideLoading();
                    }
                });
            }
            else
            {
                if (isKioskMode)
                {
                    // Current settings are saved through OnBackupShopSettings before the overrides
                    // below replace them. A later non-kiosk entry calls RestoreSettings when
                    // Settings.Default.BackupSettings is non-empty.
                    Helper.Utility.Instance.OnBackupShopSettings();
                    _ea.GetEvent<MessageSentEvent>().Publish("EnterKioskMode");

                    // Kiosk overrides: the full order template with images, product codes, ID
                    // card, promotion and group-order layouts hidden, categories in a combo box,
                    // four product columns and a panel ratio of 1. Of these, only
                    // isHideZeroSummarySaleChannel is also written to SQLite below.
                    SolveNorettings.OrderTemplate = "FullTemplate";
                    SolveNorettings.isShowProductImage = true;
                    SolveNorettings.isShowOrderImage = true;
                    SolveNorettings.isShowProductCode = false;
                    SolveNorettings.isEnableIDCard = false;
                    SolveNorettings.isShowPromotionLayout = false;
                    SolveNorettings.isShowManageGroupOrderLayout = false;
                    // The enum is stored as its int value.
                    SolveNorettings.CategoryLayoutType = (int)CategoryLayoutType.ComboBox;
                    SolveNorettings.isOpenMemberViewAutomatic = false;
                    SolveNorettings.isSaveStaffInBill = false;
                    SolveNorettings.FontFamily = "Noto Sans Thai";
                    SolveNorettings.ColumnProductType = 4;
                    SolveNorettings.ShopPanelRatio = 1;
                    SolveNorettings.isHideZeroSummarySaleChannel = false;

                    // Hands the modified settings object to Utility.Instance so code that reads
                    // settings from there sees the kiosk values.
                    Helper.Utility.Instance.SolveNorettings = SolveNorettings;

                    await SQLiteHelper.Instance.UpdateField("isHideZeroSummarySaleChannel", false);

                    // Published after both the assignment and the SQLite write, so subscribers
                    // that reload settings see the kiosk values.
                    _ea.GetEvent<ShopSettingsSentEvent>().Publish();
                }

                // Either admin mode or isByPassClockSchedule skips the clock-in check entirely.
                bool isEnableModeAdmin = Settings.Default.isEnableModeAdmin;
                if (isByPassClockSchedule || isEnableModeAdmin)
                {
                    // restore setting
                    if(!isKioskMode && !string.IsNullOrEmpty(Settings.Default.BackupSettings))
                    {
                        // Only a non-kiosk entry with a saved backup restores it. The publish that
                        // follows tells listeners to reload the restored settings.
                        Helper.Utility.Instance.RestoreSettings();
                        _ea.GetEvent<ShopSettingsSentEvent>().Publish();
                    }

                    var parameters = new NavigationParameters();
                    parameters.Add("InitialPage", "NativeShopPage");
                    // InitInstance tells ShopTabsView whether a ShopTabsView is already among the
                    // views of ContentRegion when this navigation is requested.
                    var isShopTabsExist = _regionManager.Regions["ContentRegion"].Views.Any(view => view is ShopTabsView);
                    parameters.Add("InitInstance", isShopTabsExist);
                    parameters.Add("isKioskMode", isKioskMode);
                    Serilog.Log.Information("doGoToShopTabPage: RequestNavigate ShopTabsView (bypass, InitInstance={Init})", isShopTabsExist);
                    _regionManager.RequestNavigate("ContentRegion", "ShopTabsView", parameters);
                    Serilog.Log.Information("doGoToShopTabPage: RequestNavigate returned");
                }
                else
                {
                    // A null ShopSetting counts as sales_system off and lets the user straight
                    // through. For example, not clocked in with sales_system true goes to
                    // TimeStampingView; being clocked in, or having sales_system false, goes to
                    // ShopTabsView.
                    bool onlineshopSales = ShopSetting != null ? ShopSetting.sales_system : false;
                    if (!isClockIn && onlineshopSales)
                    {
                        var params2 = new NavigationParameters();
                        params2.Add("isKioskMode", isKioskMode);
                        Serilog.Log.Information("doGoToShopTabPage: RequestNavigate TimeStampingView (clock-in pending)");
                        // The time-stamping page receives only the kiosk flag, with no InitialPage
                        // or InitInstance.
                        _regionManager.RequestNavigate("ContentRegion", "TimeStampingView", params2);
                    }
                    else
                    {
                        // restore setting
                        if (!isKioskMode && !string.IsNullOrEmpty(Settings.Default.BackupSettings))
                        {
                            Helper.Utility.Instance.RestoreSettings();
                            _ea.GetEvent<ShopSettingsSentEvent>().Publish();
                        }

                        // Same navigation as the bypass branch; only the log text differs.
                        var parameters = new NavigationParameters();
                        parameters.Add("InitialPage", "NativeShopPage");
                        var isShopTabsExist = _regionManager.Regions["ContentRegion"].Views.Any(view => view is ShopTabsView);
                        parameters.Add("InitInstance", isShopTabsExist);
                        parameters.Add("isKioskMode", isKioskMode);
                        Serilog.Log.Information("doGoToShopTabPage: RequestNavigate ShopTabsView (normal, InitInstance={Init})", isShopTabsExist);
                        _regionManager.RequestNavigate("ContentRegion", "ShopTabsView", parameters);
                        Serilog.Log.Information("doGoToShopTabPage: RequestNavigate returned");
                    }
                }

            }

            // Tracked on every path that gets this far, including the lock-screen branch before
            // the dialog result is known. The two early returns skip it.
            SendTrackAnlytics("ShopTabsPage");

        }

        /// <summary>
        /// The web-page routes share one pattern: the same staff check with a fixed alert text,
        /// then ShopTabsView opened with InitialPage WebviewPage and a menuPath. Here
        /// isEnableDashboardAsDefaultPage picks the path: true opens core/dashboard, false opens
        /// core/menu. No isKioskMode parameter is passed on these routes.
        /// </summary>
        private void doGoToDashboardTabPage()
        {
            if (Staff == null || Staff.employment_type == null)
            {
                HideLoading();
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "คุณไม่มีสิทธิ์เข้าถึงข้อมูล", "", DASHBOARD_DIALOG_HOST);
                return;
            }

            var parameters = new NavigationParameters();
            parameters.Add("InitialPage", "WebviewPage");
            parameters.Add("menuPath", SolveNorettings.isEnableDashboardAsDefaultPage ? "core/dashboard": "core/menu");
            var isShopTabsExist = _regionManager.Regions["ContentRegion"].Views.Any(view => view is ShopTabsView);
            parameters.Add("InitInstance", isShopTabsExist);
            _regionManager.RequestNavigate("ContentRegion", "ShopTabsView", parameters);
        }

        /// <summary>
        /// Same pattern, with the fixed menuPath core/stock.
        /// </summary>
        private void doGoToStockTabPage()
        {
            if (Staff == null || Staff.employment_type == null)
            {
                HideLoading();
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "คุณไม่มีสิทธิ์เข้าถึงข้อมูล", "", DASHBOARD_DIALOG_HOST);
                return;
            }

            var parameters = new NavigationParameters();
            parameters.Add("InitialPage", "WebviewPage");
            parameters.Add("menuPath", "core/stock");
            var isShopTabsExist = _regionManager.Regions["ContentRegion"].Views.Any(view => view is ShopTabsView);
            parameters.Add("InitInstance", isShopTabsExist);
            _regionManager.RequestNavigate("ContentRegion", "ShopTabsView", parameters);
        }

        /// <summary>
        /// Purchase-order path. OpenPurchaseOrder increments its stat after this returns, whether
        /// or not the staff check passed.
        /// </summary>
        private void doGoToPuchaseOrderTabPage()
        {
            if (Staff == null || Staff.employment_type == null)
            {
                HideLoading();
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "คุณไม่มีสิทธิ์เข้าถึงข้อมูล", "", DASHBOARD_DIALOG_HOST);
                return;
            }

            var parameters = new NavigationParameters();
            parameters.Add("InitialPage", "WebviewPage");
            parameters.Add("menuPath", "core/stock/purchaseorder/shop");
            var isShopTabsExist = _regionManager.Regions["ContentRegion"].Views.Any(view => view is ShopTabsView);
            parameters.Add("InitInstance", isShopTabsExist);
            _regionManager.RequestNavigate("ContentRegion", "ShopTabsView", parameters);
        }

        /// <summary>
        /// E-commerce settings path, reached from OnGotoSettingEcommercePage, including when the
        /// e-commerce popup returns the type SettingEcommerce.
        /// </summary>
        private void doGoToSettingEcommercePage()
        {
            if (Staff == null || Staff.employment_type == null)
            {
                HideLoading();
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "คุณไม่มีสิทธิ์เข้าถึงข้อมูล", "", DASHBOARD_DIALOG_HOST);
                return;
            }

            var parameters = new NavigationParameters();
            parameters.Add("InitialPage", "WebviewPage");
            parameters.Add("menuPath", "core/setting/general/ecommerce");
            var isShopTabsExist = _regionManager.Regions["ContentRegion"].Views.Any(view => view is ShopTabsView);
            parameters.Add("InitInstance", isShopTabsExist);
            _regionManager.RequestNavigate("ContentRegion", "ShopTabsView", parameters);
        }
        #endregion

        #region <-- Open Div -->

        /// <summary>
        /// Each button has its own debouncer field, so taps on one button are debounced separately
        /// from the others. Dashboard uses a 200 ms window here.
        /// </summary>
        private void OnGotoDashboardTabsPage()
        {
            try
            {
                dashboardDT.Debounce(() =>
                {
                    doGoToDashboardTabPage();
                }, TimeSpan.FromMilliseconds(200));

            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, "", DASHBOARD_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Stock route, debounced on stockDT with a 100 ms window.
        /// </summary>
        private void OnGotoStockTabsPage()
        {
            try
            {
                stockDT.Debounce(() =>
                {
                    doGoToStockTabPage();
                }, TimeSpan.FromMilliseconds(100));

            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, "", DASHBOARD_DIALOG_HOST);
            }
        }

        /// <summary>
        /// E-commerce settings route, debounced on ecommerceDT with a 100 ms window.
        /// </summary>
        private void OnGotoSettingEcommercePage()
        {
            try
            {
                ecommerceDT.Debounce(() =>
                {
                    doGoToSettingEcommercePage();
                }, TimeSpan.FromMilliseconds(100));

            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, "", DASHBOARD_DIALOG_HOST);
            }
        }

        /// <summary>
        /// The loading indicator is shown at once, before the 200 ms debounce. HideLoading is then
        /// called on the abort, lock-cancel and exception paths.
        /// </summary>
        private void OnGotoShopTabsPage()
        {
            try
            {
                Serilog.Log.Information("Nav→Shop: button pressed");
                ShowLoading();
                shopDT.Debounce(() =>
                {
                    Serilog.Log.Information("Nav→Shop: debounce fired, entering doGoToShopTabPage");
                    doGoToShopTabPage();
                }, TimeSpan.FromMilliseconds(200));
            }
            catch (Exception e)
            {
                HideLoading();
                _logError.Error(e, e.Message);
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, "", DASHBOARD_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Sets the shared isKioskMode flag and runs the shop route with kiosk overrides inside a
        /// 200 ms debounce. The screen lookup and stat reporting below run straight away, not after
        /// the debounce.
        /// </summary>
        private void OpenKioskMode()
        {
            try
            {
                kioskDT.Debounce(() =>
                {
                    ShowLoading();
                    Helper.Utility.Instance.isKioskMode = true;
                    doGoToShopTabPage(true);
                    // doGoToShopTabPage is async void, so this line runs as soon as that method
                    // reaches its first await or returns, not when the navigation has finished.
                    HideLoading();
                }, TimeSpan.FromMilliseconds(200));

                // Reporting happens only when a primary screen is found.
                var someScreen = Screen.AllScreens.Where(screen => screen.Primary).FirstOrDefault();

                if (someScreen != null)
                {
                    var orientation = isPortrait ? "portrait" : "landscape";
                    var status = $"Online";
                    var pb = Helper.Utility.Instance.PackageBalance;
                    var package = pb?.main_package != null ? $"({pb.main_package.package.name})" : "";
                    // For example, landscape with a main package named P gives "landscape:
                    // Online", then the shop name followed by (P), then a line with Version. In
                    // portrait the Online status is left out, and without a main package the
                    // parentheses are left out.
                    var message = $"{(isPortrait ? orientation : orientation + ": " + status) + "\n" + ShopSetting.name + package + "\nจาก OBLAREX-Windows v" + Version}";
                    // Demo accounts are neither counted nor reported.
                    if (!Helper.Utility.Instance.isDemoAccount())
                    {
                        Helper.Utility.Instance.IncreaseStatCount(StatCountKey.op_kiosk);
                        Helper.Utility.Instance.NotifyTelegramValneLix(message, TelegramChannel.KIOSK, "");
                    }
                }
            }
            catch (Exception e)
            {
                HideLoading();
                _logError.Error(e, e.Message);
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, "", DASHBOARD_DIALOG_HOST);
            }

        }

        /// <summary>
        /// With e-commerce enabled and configured, the storefront link is built by appending
        /// ecommerce_url to a fixed base and then opened. Otherwise PopupCheckEcommerceView lets
        /// the user choose: an OK result with Type SettingEcommerce goes to the in-app settings
        /// page, and any other Type opens the storefront home.
        /// </summary>
        private void OnOpenEcommerce()
        {
            if(ShopSetting != null && ShopSetting.enable_ecommerce && ShopSetting.ecommerce_setting != null)
            {
                var e = ShopSetting.ecommerce_setting;
                var ecommerceUrl = "https://shop.storefront.example/" + e.ecommerce_url;
                Helper.Utility.OpenUrl(ecommerceUrl);
            }
            else
            {
                _dialogService.ShowDialogSafe("PopupCheckEcommerceView", new DialogParameters(), r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        var type = r.Parameters.GetValue<string>("Type");
                        if (type.Equals("SettingEcommerce"))
                        {
                            OnGotoSettingEcommercePage();
                        }
                        else
                        {
                            Helper.Utility.OpenUrl("https://shop.storefront.example");
                        }
                    }
                });
            }

            // Tracked as soon as the link or popup is launched, not after the popup closes.
            SendTrackAnlytics("ECommerce");
        }

        private void OpenPurchaseOrder()
        {
            try
            {
                // Both the navigation and the buying-mode stat run inside the 200 ms debounce.
                purchaseDT.Debounce(() =>
                {
                    doGoToPuchaseOrderTabPage();
                    Helper.Utility.Instance.IncreaseStatCount(StatCountKey.op_buying_mode);
                }, TimeSpan.FromMilliseconds(200));

            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, "", DASHBOARD_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Exit is only requested through a message; the subscriber to ExitProgram carries out the
        /// close.
        /// </summary>
        private void OnExitProgram()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("ExitProgram");
            SendTrackAnlytics("ExitProgram");
        }
        #endregion <-- Open Div -->

        #region <-- Open PrinterSettings -->
        /// <summary>
        /// Printer settings are opened through a PrinterSettings message, not a dialog shown from
        /// here.
        /// </summary>
        public void OnOpenPrinterSettings()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("PrinterSettings");
            SendTrackAnlytics("PrinterSettings");
        }

        public void OnOpenImageClassifierSettings()
        {
            // Standalone settings popup — AI camera OFF for the duration.
            _ea.GetEvent<AICameraSuggestionCloseRequestEvent>().Publish();
            var param = new DialogParameters();
            _dialogService.ShowDialogSafe("ImageClassifierSettingsView", param, r =>
            {
                // Resume is published from the dialog callback whatever the result, pairing with
                // the close request published before the dialog opened.
                _ea.GetEvent<AICameraSuggestionResumeRequestEvent>().Publish();
            });
        }
        #endregion <-- Open PrinterSettings -->

        #region Local Method

        /// <summary>
        /// isLoading is the only state touched. Show and hide calls are not counted, so one
        /// HideLoading clears the flag after any number of ShowLoading calls.
        /// </summary>
        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        /// <summary>
        /// Called from OnNavigatedTo, so the button titles are translated again on each visit.
        /// </summary>
        private void SetTitleButton()
        {
            ShopTabPageTitle = "Sales".Translate();
            DashboardPageTitle = "Manager".Translate();
            PurchasePageTitle = "Purchase".Translate();
        }

        /// <summary>
        /// Every dashboard analytics event uses the same DashboardView name and differs only by
        /// EventAction.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("DashboardView", new Dictionary<string, string> {
                { "EventAction", eventAction}
            });
        }
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("DashboardView", new Dictionary<string, string> {
                { "EventAction", "Navigate" }
            });
        }
        #endregion

        #region <-- Regoin View -->

        /// <summary>
        /// Returning true makes Prism reuse this view model instead of creating another one on each
        /// navigation to the dashboard.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// Loading is cleared and titles are set before the region name is published. The kiosk
        /// reopen starts before the shop reopen, and if both flags are true both run, each through
        /// its own debouncer. Flag values must be bool; any other type throws InvalidCastException
        /// at the cast.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            Serilog.Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");

            if (navigationContext.Parameters.ContainsKey("isReloadData"))
            {
                isReloadData = (bool)navigationContext.Parameters["isReloadData"];
            }

            HideLoading();
            SetTitleButton();
            _ea.GetEvent<CurrentRegionViewSentEvent>().Publish("DashboardView");

            if (navigationContext.Parameters.ContainsKey("isReopenKiosk") && (bool)navigationContext.Parameters["isReopenKiosk"])
            {
                // ต้อง open kiosk
                OpenKioskMode();
            }

            if (navigationContext.Parameters.ContainsKey("isReopenShop") && (bool)navigationContext.Parameters["isReopenShop"])
            {
                OnGotoShopTabsPage();
            }           

            SendTrackNavigateAnlytics();
        }

        /// <summary>
        /// Publishing an empty name tells subscribers that the dashboard is no longer the current
        /// region view.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            Serilog.Log.Information("DashboardViewModel.OnNavigatedFrom: leaving for {Uri}", navigationContext.Uri);
            _ea.GetEvent<CurrentRegionViewSentEvent>().Publish("");
        }

        #endregion <-- Regoin View -->

        #region <--  Mqtt -->
        /// <summary>
        /// Starts only when restaurant mode and the MQTT option are both on, the client exists, and
        /// it is not already started. A known package without e_menu_enable, or an empty DBName,
        /// also returns early. Exceptions are only logged.
        /// </summary>
        private async void OnStartMQTTRestaurantClient()
        {
            try
            {
                if (SolveNorettings.isEnableRestaurant && SolveNorettings.isEnableMQTTPOSPOS && _mqttRestaurantClient != null && !_mqttRestaurantClient.IsStarted)
                {
                    var pb = Helper.Utility.Instance.PackageBalance;
                    if (pb != null && !pb.package_info.e_menu_enable)
                    {
                        return;
                    }


                    if (string.IsNullOrWhiteSpace(SolveNorettings.DBName))
                    {
                        return;
                    }

                    // Credentials come from the stored MQTT username and password settings, with
                    // the password encoded as UTF-8.
                    var mqttClientCredentials = new MqttClientCredentials(Settings.Default.MqttUsername, Encoding.UTF8.GetBytes(Settings.Default.MqttPassword));

                    string uri = "storefront.example:9013";
                    // Each start uses a fresh GUID client id, MQTT 3.1.1 over a TLS WebSocket, a
                    // 5-second keep-alive, and a persistent session with clean session turned off.
                    var mqttClientOptions = new MqttClientOptionsBuilder()
                        .WithClientId(Guid.NewGuid().ToString())
                        .WithProtocolVersion(MqttProtocolVersion.V311)
                        .WithWebSocketServer(uri)
                        .WithCredentials(mqttClientCredentials)
                        .WithCleanSession(false)
                        .WithKeepAlivePeriod(TimeSpan.FromSeconds(5))
                        .WithTls();

                    // The handlers are attached inside the not-started branch, just before
                    // StartAsync, so the first connection reaches ConnectedAsync.
                    _mqttRestaurantClient.ConnectedAsync += _mqttRestaurantClient_ConnectedAsync;
                    _mqttRestaurantClient.ConnectingFailedAsync += _mqttRestaurantClient_ConnectingFailedAsync;
                    _mqttRestaurantClient.SynchronizingSubscriptionsFailedAsync += _mqttRestaurantClient_SynchronizingSubscriptionsFailedAsync;
                    _mqttRestaurantClient.DisconnectedAsync += _mqttRestaurantClient_DisconnectedAsync;
                    _mqttRestaurantClient.ApplicationMessageReceivedAsync += _mqttRestaurantClient_ApplicationMessageReceivedAsync;

                    // The started flag is set before StartAsync is awaited.
                    Helper.Utility.Instance.isMqttSOLVENORtarted = true;
                    await _mqttRestaurantClient.StartAsync(
                        new ManagedMqttClientOptions
                        {
                            ClientOptions = mqttClientOptions.Build()
                        });
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }      

        /// <summary>
        /// Runs on each connection the managed client makes. With isEnableMQTTPOSPOS off the filter
        /// list stays empty, but SubscribeAsync is still called and the connection is still
        /// announced.
        /// </summary>
        private async Task _mqttRestaurantClient_ConnectedAsync(MqttClientConnectedEventArgs arg)
        {
            try
            {
                string dbname = SolveNorettings.DBName;

                if (string.IsNullOrWhiteSpace(dbname))
                {
                    return;
                }

                // The ticket id is used for the per-ticket topic and as the ticket_id payload of
                // the parent check request.
                string tick = Helper.Utility.Instance.GetTicketID();

                List<MqttTopicFilter> mqttTopicFilter = new List<MqttTopicFilter>();
                if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    // Parent mode takes the whole tree under pp_restaurant/{dbname}. Otherwise
                    // only named topics are taken, one of them per ticket id. For example, dbname
                    // "shop1" and ticket "T1" give pp_restaurant/shop1/oblarex/v1/restaurant/T1/#.
                    if (SolveNorettings.isMQTTPOSPOSParentMode)
                    {
                        // icon listen --> subscribe as list of restaurant create by oblarex client
                        mqttTopicFilter.Add(new MqttTopicFilter { Topic = $"pp_restaurant/{dbname}/#", QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce });
                    }
                    else
                    {
                        // raw page
                        string base_topic = $"pp_restaurant/{dbname}/oblarex/v1/restaurant";
                        // Every filter uses ExactlyOnce QoS. The summary and ticket filters match
                        // all subtopics, while table/all, table/active, order/stock and
                        // test_broadcast are exact topics.
                        mqttTopicFilter.Add(new MqttTopicFilter { Topic = $"{base_topic}/summary/#", QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce });
                        mqttTopicFilter.Add(new MqttTopicFilter { Topic = $"{base_topic}/{tick}/#", QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce });
                        mqttTopicFilter.Add(new MqttTopicFilter { Topic = $"{base_topic}/table/all", QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce });
                        mqttTopicFilter.Add(new MqttTopicFilter { Topic = $"{base_topic}/table/active", QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce });
                        mqttTopicFilter.Add(new MqttTopicFilter { Topic = $"{base_topic}/order/stock", QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce });
                        mqttTopicFilter.Add(new MqttTopicFilter { Topic = $"{base_topic}/test_broadcast", QualityOfServiceLevel = MqttQualityOfServiceLevel.ExactlyOnce });
                    }
                }

                await _mqttRestaurantClient.SubscribeAsync(mqttTopicFilter);

                // The connected flag and both status events are raised only after SubscribeAsync
                // returns. A subscribe failure skips them and goes to the outer catch, which logs
                // it and shows an alert.
                Helper.Utility.Instance.isMqttOBLAREXConected = true;
                _ea.GetEvent<MQTTConnectedStatusSentEvent>().Publish("Connected");
                _ea.GetEvent<MQTTPrivateConnectedStatusSentEvent>().Publish("Connected");

                // In parent mode each connection is followed by a pause-sale-all publish, a
                // settings sync, and a check/parent request at AtMostOnce. The inner condition
                // checks again that the client is connected before sending the request.
                if(SolveNorettings.isEnableMQTTPOSPOS && SolveNorettings.isMQTTPOSPOSParentMode)
                {
                    MQTTPublishPauseSaleAll();
                    OnMQTTPOSPOSPublishTopicSyncSettings();

                    if ( _mqttRestaurantClient != null && _mqttRestaurantClient.IsConnected && SolveNorettings.isMQTTPOSPOSParentMode)
                    {
                        string topicCheckParent = $"oblarex/v1/restaurant/check/parent/request";
                        OnMQTTPOSPOSRestaurantPublish(topicCheckParent, new { ticket_id = tick }, MqttQualityOfServiceLevel.AtMostOnce, false, true);
                    }
                }

                // Status reporting has its own empty catch, so any failure here, such as a null
                // ShopSetting, never reaches the outer alert.
                try
                {
                    var status = "Connected host: e-menu";
                    var pb = Helper.Utility.Instance.PackageBalance;
                    var package = pb?.main_package != null ? $"({pb.main_package.package.name})" : "";
                    var message = $"{status + "\nร้าน " + ShopSetting.name + package + "\nจาก OBLAREX-Windows v" + Version}";
                    // The notification is sent only in debug mode, but the status line is always
                    // written to the error log.
                    if (Helper.Utility.Instance.isDebugMode)
                    {
                        Helper.Utility.Instance.NotifyTelegramValneLix(message, TelegramChannel.OBLAREX_RESTAURANT, "");
                    }
                    _logError.Error(status);
                }
                catch (Exception)
                {
                }
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                Helper.Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, "", DASHBOARD_DIALOG_HOST);
            }
        }

        /// <summary>
        /// The failure handlers share one shape: build a status from the exception message, notify
        /// in debug mode, then log. Any exception raised while doing so is swallowed, and the task
        /// completes at once because nothing is awaited.
        /// </summary>
        private Task _mqttRestaurantClient_ConnectingFailedAsync(ConnectingFailedEventArgs arg)
        {
            try
            {
                var status = "Connecting failed host: e-menu, Ex: " + arg.Exception.Message;
                var pb = Helper.Utility.Instance.PackageBalance;
                var package = pb?.main_package != null ? $"({pb.main_package.package.name})" : "";
                var message = $"{status + "\nร้าน " + ShopSetting.name + package + "\nจาก OBLAREX-Windows v" + Version}";
                if (Helper.Utility.Instance.isDebugMode)
                {
                    Helper.Utility.Instance.NotifyTelegramValneLix(message, TelegramChannel.OBLAREX_RESTAURANT, "");
                }
                _logError.Error(arg.Exception, status);
            }
            catch (Exception)
            {
            }          

            return Task.CompletedTask;
        }

        /// <summary>
        /// Same reporting shape, with the event args' ToString() text placed in the status.
        /// </summary>
        private Task _mqttRestaurantClient_ConnectionStateChangedAsync(EventArgs arg)
        {
            try
            {
                var status = $"Connection state changed host: e-menu, State: {arg}";
                var pb = Helper.Utility.Instance.PackageBalance;
                var package = pb?.main_package != null ? $"({pb.main_package.package.name})" : "";
                var message = $"{status + "\nร้าน " + ShopSetting.name + package + "\nจาก OBLAREX-Windows v" + Version}";
                if (Helper.Utility.Instance.isDebugMode)
                {
                    Helper.Utility.Instance.NotifyTelegramValneLix(message, TelegramChannel.OBLAREX_RESTAURANT, "");
                }
                _logError.Error(status);
            }
            catch (Exception)
            {
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Reports a failed subscription synchronization from the managed client in the same way.
        /// </summary>
        private Task _mqttRestaurantClient_SynchronizingSubscriptionsFailedAsync(ManagedProcessFailedEventArgs arg)
        {
            try
            {
                var status = "Synchronizing subscriptions failed host: e-menu, Ex: " + arg.Exception.Message;
                var pb = Helper.Utility.Instance.PackageBalance;
                var package = pb?.main_package != null ? $"({pb.main_package.package.name})" : "";
                var message = $"{status + "\nร้าน " + ShopSetting.name + package + "\nจาก OBLAREX-Windows v" + Version}";
                if (Helper.Utility.Instance.isDebugMode)
                {
                    Helper.Utility.Instance.NotifyTelegramValneLix(message, TelegramChannel.OBLAREX_RESTAURANT, "");
                }
                _logError.Error(arg.Exception, status);
            }
            catch (Exception)
            {
            }

            return Task.CompletedTask;
        }

        #endregion
    }
}
