/*
 * Backs the main menu: most commands publish a string key on the shared MessageSentEvent, open a
 * named Prism dialog, navigate the content region or open a web page, and many also log an
 * analytics event named after the action. The constructor builds every command and subscribes to
 * five aggregator events that keep the permission, private-connect, font, language and dashboard
 * flags current. Settings state is read from the shared Utility object when LoadDataAsyncCommand
 * runs, and the memory-usage toggle depends on that load having happened first. The visible
 * language list comes from the settings when they hold entries, and otherwise from a built-in list
 * of seven cultures.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.AppCenter.Analytics;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Localization;
using solbeto.Model;
using solbeto.Services;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Every bindable property below goes through BindableBase.SetProperty, so bound controls are
    /// notified on change, and setting a property to the value it already holds raises no
    /// notification.
    /// </summary>
    public class MenuViewModel : BindableBase, IMenu
    {
        private IEventAggregator _ea;
        private IRegionManager _regionManager;
        private IDialogService _dialogService;
        /// <summary>
        /// Starts false and becomes meaningful only after LoadDataAsync or a
        /// ReloadPermissionSentEvent sets it from the permission object.
        /// </summary>
        private bool _isAccessSetting = false;
        private bool _isDashboardView = false;
        private bool _isStandaloanMode = false;
        private Menu _mainMenu;
        private ObservableCollection<LanguageSettingItem> _visibleLanguages;
        private string _currentLanguageTag;
        private readonly IShopsRepository _repository;
        private bool _showMemoryUsage;
        private bool _isShowDebugMenu;
        /// <summary>
        /// Mirrors setting_native_edit_access of the current permission; LoadDataAsync sets it to
        /// true when no permission object is loaded yet.
        /// </summary>
        public bool isAccessSettings
        {
            get
            {
                return _isAccessSetting;
            }
            set
            {
                SetProperty(ref _isAccessSetting, value);
            }
        }
        /// <summary>
        /// True only while the last reported region view is "DashboardView" or "TimeStampingView";
        /// UpdateCurrentRegionView recomputes it on each report.
        /// </summary>
        public bool isDashboardView
        {
            get
            {
                return _isDashboardView;
            }
            set
            {
                SetProperty(ref _isDashboardView, value);
            }
        }
        public bool isStandaloanMode
        {
            get
            {
                return _isStandaloanMode;
            }
            set
            {
                SetProperty(ref _isStandaloanMode, value);
            }
        }
        /// <summary>
        /// The menu control whose FontFamily OnChangeFontFamily replaces; it has no value until
        /// something assigns it.
        /// </summary>
        public Menu MainMenu
        {
            get
            {
                return _mainMenu;
            }
            set
            {
                SetProperty(ref _mainMenu, value);
            }
        }
        /// <summary>
        /// Replaced as a whole collection rather than changed in place, so bindings pick up each
        /// reload through the property change notification.
        /// </summary>
        public ObservableCollection<LanguageSettingItem> VisibleLanguages
        {
            get => _visibleLanguages;
            set => SetProperty(ref _visibleLanguages, value);
        }
        /// <summary>
        /// Holds a culture tag such as "th-TH"; LoadDataAsync loads it from the persisted
        /// application settings, and OnSwitchLanguage updates it only after the new culture has
        /// been applied and saved.
        /// </summary>
        public string CurrentLanguageTag
        {
            get => _currentLanguageTag;
            set => SetProperty(ref _currentLanguageTag, value);
        }
        public RealmManager _realmManager { get; set; }
        public DelegateCommand LoadDataAsyncCommand { get; private set; }
        public DelegateCommand GotoDashboardCommand { get; private set; }
        public DelegateCommand ChangeBranchCommand { get; private set; }
        public DelegateCommand OpenShopSettingsCommand { get; private set; }
        public DelegateCommand OpenPrinterSettingsCommand { get; private set; }
        public DelegateCommand OpenKitchenDisplaySettingsCommand { get; private set; }
        public DelegateCommand OpenCustomerDisplaySettingsCommand { get; private set; }
        public DelegateCommand OpenQueueDisplaySettingsCommand { get; private set; }
        public DelegateCommand OpenScanBarCodeSettingsCommand { get; private set; }
        public DelegateCommand OpenCashDrawerSettingsCommand { get; private set; }
        public DelegateCommand WebHookSettingsCommand { get; private set; }
        public DelegateCommand OrderStickerSettingsCommand { get; private set; }
        public DelegateCommand OpenMQTTServerSettingsCommand { get; private set; }
        public DelegateCommand OpenCCTVSettingsCommand { get; private set; }
        public DelegateCommand OpenEDCSettingsCommand { get; private set; }
        public DelegateCommand OpenDigitalScaleSettingsCommand { get; private set; }
        public DelegateCommand OpenFingerPrintSettingsCommand { get; private set; }
        public DelegateCommand OpenBannerSettingsCommand { get; private set; }
        public DelegateCommand OpenImageClassifierSettingsCommand { get; private set; }
        public DelegateCommand OpenPauseSaleProductSettingsCommand { get; private set; }
        public DelegateCommand FullScreenCommand { get; private set; }
        public DelegateCommand KioskCommand { get; private set; }
        public DelegateCommand ExitProgramCommand { get; private set; }
        public DelegateCommand DocumentCommand { get; private set; }
        public DelegateCommand PurchaseCommand { get; private set; }
        public DelegateCommand ContactCommand { get; private set; }
        public DelegateCommand CheckUpdatedCommand { get; private set; }
        public DelegateCommand ManageMACommand { get; private set; }
        public DelegateCommand AboutCommand { get; private set; }
        public DelegateCommand LogoutCommand { get; private set; }
        public DelegateCommand SendDebugCommand { get; private set; }
        public DelegateCommand OpenLocalWebServerSettingCommand { get; private set; }
        public DelegateCommand ToggleShowMemoryUsageCommand { get; private set; }
        public DelegateCommand PrintJobLogsCommand { get; private set; }
        public DelegateCommand<string> SwitchLanguageCommand { get; private set; }
        public DelegateCommand OpenLanguageSettingsCommand { get; private set; }
        /// <summary>
        /// Commands are created once here, so the bound instances do not change later. The event
        /// subscriptions use Prism's default options, so each handler runs on the thread that
        /// publishes the event.
        /// </summary>
        public MenuViewModel(IRegionManager regionManager, IEventAggregator ea, IDialogService dialogService, IShopsRepository repository)
        {
            _ea = ea;
            _regionManager = regionManager;
            _repository = repository;

            _realmManager = new RealmManager();
            _dialogService = dialogService;
            LoadDataAsyncCommand = new DelegateCommand(LoadDataAsync);
            GotoDashboardCommand = new DelegateCommand(OnGotoDashboard);
            ChangeBranchCommand = new DelegateCommand(OnChangeBranch);
            OpenShopSettingsCommand = new DelegateCommand(OnOpenShopSettings);
            OpenPrinterSettingsCommand = new DelegateCommand(OnOpenPrinterSettings);
            OpenKitchenDisplaySettingsCommand = new DelegateCommand(OnOpenKitchenDisplaySettings);
            OpenCustomerDisplaySettingsCommand = new DelegateCommand(OnOpenCustomerDisplaySettings);
            OpenQueueDisplaySettingsCommand = new DelegateCommand(OnOpenQueueDisplaySettings);
            OpenScanBarCodeSettingsCommand = new DelegateCommand(OnOpenScanBarCodeSettings);
            OpenCashDrawerSettingsCommand = new DelegateCommand(OnOpenCashDrawerSettings);
            WebHookSettingsCommand = new DelegateCommand(OnWebHookSettings);
            OrderStickerSettingsCommand = new DelegateCommand(OnOrderStickerSettings);
            OpenMQTTServerSettingsCommand = new DelegateCommand(OnOpenMQTTServerSettings);
            OpenCCTVSettingsCommand = new DelegateCommand(OnOpenCCTVSettings);
            OpenEDCSettingsCommand = new DelegateCommand(OnOpenEDCSettings);
            OpenDigitalScaleSettingsCommand = new DelegateCommand(OnOpenDigitalScaleSettings);
            OpenFingerPrintSettingsCommand = new DelegateCommand(OnOpenFingerPrintSettings);
            OpenBannerSettingsCommand = new DelegateCommand(OnOpenBannerSettings);
            OpenImageClassifierSettingsCommand = new DelegateCommand(OnOpenImageClassifierSettings);
            OpenPauseSaleProductSettingsCommand = new DelegateCommand(OnOpenPauseSaleProductSettings);
            // Full-screen switching is left to whichever subscriber handles the "ToggleFullScreen"
            // key; unlike most settings commands, no analytics event is sent.
            FullScreenCommand = new DelegateCommand(() => { _ea.GetEvent<MessageSentEvent>().Publish("ToggleFullScreen"); });
            KioskCommand = new DelegateCommand(OnKioskSettings);
            ExitProgramCommand = new DelegateCommand(OnExitProgram);
            DocumentCommand = new DelegateCommand(OnOpenDocument);
            PurchaseCommand = new DelegateCommand(OnOpenPurchase);
            ContactCommand = new DelegateCommand(OnOpenContact);
            CheckUpdatedCommand = new DelegateCommand(OnCheckUpdated);
            ManageMACommand = new DelegateCommand(OnManageMA);
            AboutCommand = new DelegateCommand(OnOpenAbout);
            LogoutCommand = new DelegateCommand(OnLogout);
            SendDebugCommand = new DelegateCommand(OnSendDebugFileToDevelop);
            OpenLocalWebServerSettingCommand = new DelegateCommand(OnOpenLocalWebServerSetting);
            ToggleShowMemoryUsageCommand = new DelegateCommand(OnToggleShowMemoryUsage);
            PrintJobLogsCommand = new DelegateCommand(OnPrintJobLogs);
            SwitchLanguageCommand = new DelegateCommand<string>(OnSwitchLanguage);
            OpenLanguageSettingsCommand = new DelegateCommand(OnOpenLanguageSettings);
            // These five subscriptions are how other parts of the program push view-name,
            // private-connect, font, permission and language-list changes into this menu.
            _ea.GetEvent<CurrentRegionViewSentEvent>().Subscribe(UpdateCurrentRegionView);
            _ea.GetEvent<PrivateConnectSentEvent>().Subscribe(OnPrivateConnectStatus);
            _ea.GetEvent<ChangeFontFamily>().Subscribe(OnChangeFontFamily);
            _ea.GetEvent<ReloadPermissionSentEvent>().Subscribe(OnReloadPermission);
            _ea.GetEvent<LanguageSettingsSentEvent>().Subscribe(OnLanguageSettingsChanged);
        }

        /// <summary>
        /// Opens the kiosk dialog with empty parameters, and the close callback ignores the result.
        /// </summary>
        private void OnKioskSettings()
        {
            var parameters = new DialogParameters();
            _dialogService.ShowDialogSafe("KioskSettingsView", parameters, r =>
            {
            });
        }

        /// <summary>
        /// Runs when permissions are reloaded and reads the flag straight from the current
        /// permission object, without the null fallback that LoadDataAsync applies.
        /// </summary>
        private void OnReloadPermission()
        {
            isAccessSettings = PermissionHelper.Instance.permission.setting_native_edit_access;
        }

        /// <summary>
        /// Load the visible languages from SolveNorettings.ExtraSettingsObj.languageSettings,
        /// if no languages found then load default languages
        /// </summary>
        private void LoadVisibleLanguages()
        {
            // Any exception while reading the settings ends in an empty language list rather than
            // the defaults.
            try
            {
                var settingsLangs = Utility.Instance.SolveNorettings?.ExtraSettingsObj?.languageSettings;
                // A null or empty list counts as "not configured" and leads to the defaults. A
                // configured list is filtered and sorted: entries A (visible, order 2), B (hidden,
                // order 1) and C (visible, order 1) give C then A. If every entry is hidden, the
                // result is empty and the defaults are not used.
                if (settingsLangs != null && settingsLangs.Count > 0)
                {
                    var visible = settingsLangs
                        .Where(s => s.IsVisible)
                        .OrderBy(s => s.DisplayOrder)
                        .ToList();
                    VisibleLanguages = new ObservableCollection<LanguageSettingItem>(visible);
                }
                else
                {
                    // fallback default languages
                    var defaults = new List<LanguageSettingItem>
                    {
                        new LanguageSettingItem("th-TH", "ไทย (TH)", 1, true),
                        new LanguageSettingItem("en", "English (EN)", 2, true),
                        new LanguageSettingItem("zh-CN", "中文 (CN)", 3, true),
                        new LanguageSettingItem("ru-RU", "Русский (RU)", 4, true),
                        new LanguageSettingItem("ja-JP", "日本語 (JP)", 5, true),
                        new LanguageSettingItem("lo-LA", "ລາວ (LA)", 6, true),
                        new LanguageSettingItem("my-MM", "မြန်မာပြည် (MM)", 7, true)
                    };
                    // The defaults are all visible and numbered 1 to 7, so their order is the
                    // order written above.
                    VisibleLanguages = new ObservableCollection<LanguageSettingItem>(defaults);
                }
            }
            catch (Exception)
            {
                VisibleLanguages = new ObservableCollection<LanguageSettingItem>();
            }
        }

        /// <summary>
        /// Runs on LanguageSettingsSentEvent, so a change in the language settings rebuilds the
        /// menu's language list from the current shared settings.
        /// </summary>
        private void OnLanguageSettingsChanged()
        {
            LoadVisibleLanguages();
        }

        /// <summary>
        /// Runs as async void, so the command returns before the save finishes, and the refresh
        /// message goes out only after UpdateField completes. An exception from the save is not
        /// caught here.
        /// </summary>
        private async void OnToggleShowMemoryUsage()
        {
            // The flag is flipped before it is copied into the settings, so the stored and saved
            // value is the new state. This relies on LoadDataAsync having set SolveNorettings and
            // its ExtraSettingsObj.
            showMemoryUsage = !showMemoryUsage;

            var extraSettings = SolveNorettings.ExtraSettingsObj;
            extraSettings.showMemoryUsage = showMemoryUsage;
            // Assigns the changed object back through the property rather than relying only on the
            // in-place change to ExtraSettingsObj.
            SolveNorettings.ExtraSettingsObj = extraSettings;
            // Pushes the updated settings into the shared Utility instance so that other readers
            // of Utility.Instance.SolveNorettings see the new flag.
            Utility.Instance.SolveNorettings = SolveNorettings;

            // Writes the "extraSettings" field from SolveNorettings.extraSettings.
            await SQLiteHelper.Instance.UpdateField("extraSettings", SolveNorettings.extraSettings, null);

            // Subscribers to "RefreshShowMemoryUsage" are told only after the new value has been
            // stored, so they can read it back from the settings.
            _ea.GetEvent<MessageSentEvent>().Publish("RefreshShowMemoryUsage");
        }

        private void OnOpenLocalWebServerSetting()
        {
            _dialogService.ShowDialogSafe("LocalWebServerSettingView", null, r =>
            {
            });
        }

        /// <summary>
        /// Debug mode is turned on before the confirmation dialog opens, so it stays on even when
        /// the user cancels.
        /// </summary>
        private void OnSendDebugFileToDevelop()
        {
            Utility.Instance.isDebugMode = true;
            Utility.Instance.ShowConfirmDialog("SendDiagnostic".Translate(), "ConfirmSendDiagnostic".Translate(), "Confirm".Translate(), "Cancel".Translate(), "RootDialogHost", result =>
            {
                // The diagnostic upload happens only when the user confirms in the RootDialogHost
                // dialog.
                if (result)
                {
                    Utility.Instance.SendDebugFileToDevelop();
                }
            });
        }

        /// <summary>
        /// Publishes the "ManageMA" key for its subscriber to act on; no analytics event is sent.
        /// </summary>
        private void OnManageMA()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("ManageMA");
        }

        private void OnChangeFontFamily(string fontFamily) {
            // The family is looked up inside the font files in the Fonts folder of the OBLAREX
            // assembly. The part after "#" must be the family name stored in the font, not the
            // file name. MainMenu must be set before this event arrives.
            MainMenu.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + fontFamily);
        }

        /// <summary>
        /// Reflects ExtraSettingsObj.showMemoryUsage as loaded by LoadDataAsync, and
        /// OnToggleShowMemoryUsage flips it.
        /// </summary>
        public bool showMemoryUsage
        {
            get
            {
                return _showMemoryUsage;
            }
            set
            {
                SetProperty(ref _showMemoryUsage, value);
            }
        }

        public bool isShowDebugMenu { get => _isShowDebugMenu; set => SetProperty(ref _isShowDebugMenu, value); }
        /// <summary>
        /// These read-only flags read Utility at the moment they are read and raise no change
        /// notification, so a binding sees a new value only when it reads the property again.
        /// </summary>
        public bool isSimulateNewVersion => Utility.Instance.isDebugSimulateNewVersion;
        public bool isSimulateOfflinePayment => Utility.Instance.isDebugSimulateOfflinePayment;
        public bool isSimulateTimestampTimeout => Utility.Instance.isDebugSimulateTimestampTimeout;
        public bool isSimulateTimeoutAfterSuccess => Utility.Instance.isDebugSimulateTimeoutAfterSuccess;
        public bool isSimulateTimeoutNotSent => Utility.Instance.isDebugSimulateTimeoutNotSent;

        /// <summary>
        /// Backing fields for commands that are created lazily on first access instead of in the
        /// constructor.
        /// </summary>
        private DelegateCommand _toggleSimulateTimeoutAfterSuccessCommand;
        private DelegateCommand _toggleSimulateTimeoutNotSentCommand;
        private DelegateCommand _toggleSimulateTimestampTimeoutCommand;
        private DelegateCommand _openBarcodeSimulatorCommand;
        private DelegateCommand _toggleSimulateNewVersionCommand;
        private DelegateCommand _toggleSimulateOfflinePaymentCommand;

        /// <summary>
        /// The ?? assignment builds the command on the first read and caches it, so every later
        /// read, including repeated binding reads, returns the same instance.
        /// </summary>
        public DelegateCommand ToggleSimulateTimeoutAfterSuccessCommand =>
            _toggleSimulateTimeoutAfterSuccessCommand ?? (_toggleSimulateTimeoutAfterSuccessCommand = new DelegateCommand(OnToggleSimulateTimeoutAfterSuccess));

        private void OnToggleSimulateTimeoutAfterSuccess()
        {
        }

        public DelegateCommand ToggleSimulateTimeoutNotSentCommand =>
            _toggleSimulateTimeoutNotSentCommand ?? (_toggleSimulateTimeoutNotSentCommand = new DelegateCommand(OnToggleSimulateTimeoutNotSent));

        private void OnToggleSimulateTimeoutNotSent()
        {
        }

        public DelegateCommand ToggleSimulateTimestampTimeoutCommand =>
            _toggleSimulateTimestampTimeoutCommand ?? (_toggleSimulateTimestampTimeoutCommand = new DelegateCommand(OnToggleSimulateTimestampTimeout));

        private void OnToggleSimulateTimestampTimeout()
        {
        }

        public DelegateCommand OpenBarcodeSimulatorCommand =>
            _openBarcodeSimulatorCommand ?? (_openBarcodeSimulatorCommand = new DelegateCommand(OnOpenBarcodeSimulator));

        public DelegateCommand ToggleSimulateNewVersionCommand =>
            _toggleSimulateNewVersionCommand ?? (_toggleSimulateNewVersionCommand = new DelegateCommand(OnToggleSimulateNewVersion));

        public DelegateCommand ToggleSimulateOfflinePaymentCommand =>
            _toggleSimulateOfflinePaymentCommand ?? (_toggleSimulateOfflinePaymentCommand = new DelegateCommand(OnToggleSimulateOfflinePayment));

        private void OnOpenBarcodeSimulator()
        {
        }

        private void OnToggleSimulateNewVersion()
        {
        }

        private void OnToggleSimulateOfflinePayment()
        {
        }

        /// <summary>
        /// Holds the shared settings object taken from Utility in LoadDataAsync;
        /// OnToggleShowMemoryUsage changes it and writes it back to Utility.
        /// </summary>
        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get
            {
                return _solveNorettings ;
            }
            set
            {
                SetProperty(ref _solveNorettings, value);
            }
        }

        /// <summary>
        /// Runs synchronously despite its name. The steps run in order inside one try, so a failure
        /// partway keeps the earlier assignments. For example, if ExtraSettingsObj is null, the
        /// languages and language tag are already set when the showMemoryUsage line throws, and the
        /// exception is swallowed. If SolveNorettings is null, nothing after the first assignment
        /// runs.
        /// </summary>
        private void LoadDataAsync()
        {
            try
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                isEnablePrivateConnect = SolveNorettings.isEnablePrivateConnect;
                // With no permission object loaded yet, settings access defaults to true.
                isAccessSettings = PermissionHelper.Instance.permission != null ? PermissionHelper.Instance.permission.setting_native_edit_access : true;
                // Load languages from settings
                LoadVisibleLanguages();
                // The saved tag is the one OnSwitchLanguage stores, so the menu shows the language
                // chosen in an earlier session.
                CurrentLanguageTag = Properties.Settings.Default.LanguageTag;
                showMemoryUsage = SolveNorettings.ExtraSettingsObj.showMemoryUsage;
            }
            catch (Exception)
            {
                
            }
        }

        private bool _isEnablePrivateConnect;
        public bool isEnablePrivateConnect
        {
            get
            {
                return _isEnablePrivateConnect;
            }
            set
            {
                SetProperty(ref _isEnablePrivateConnect, value);
            }
        }

        /// <summary>
        /// Keeps the private-connect flag in step with the status published on
        /// PrivateConnectSentEvent after the initial load.
        /// </summary>
        private void OnPrivateConnectStatus(bool status)
        {
            isEnablePrivateConnect = status;
        }


        /// <summary>
        /// The front end receives the mapped language code before the UI culture changes, and it
        /// receives it even if the tag later proves invalid.
        /// </summary>
        private void OnSwitchLanguage(string Tag)
        {
            var localCode = Utility.Instance.GetLangCodeByCultureInfo(Tag);
            _ea.GetEvent<ChangeLanguageToFrontEndEvent>().Publish(localCode);
            // Invoke runs the block on the UI thread and waits for it to finish, so the
            // translation change and the saved tag are in place when the method returns.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // The culture is applied first. If new CultureInfo throws for an unknown tag,
                    // the catch skips the save and CurrentLanguageTag, so the stored and displayed
                    // tag stay as they were.
                    TranslationManager.Instance.CurrentLanguage = new CultureInfo(Tag);
                    Properties.Settings.Default.LanguageTag = Tag;
                    Properties.Settings.Default.Save();
                    CurrentLanguageTag = Tag;
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// The comparison is exact and case-sensitive, and the view name must not be null. For
        /// example, "DashboardView" gives true and "dashboardview" gives false.
        /// </summary>
        private void UpdateCurrentRegionView(string currentRegionView)
        {
            isDashboardView = currentRegionView.Equals("DashboardView") || currentRegionView.Equals("TimeStampingView");
        }
        /// <summary>
        /// Asks, through the "CheckVersionUpdateAll" key, for a version check and logs the
        /// "CheckVersionUpdate" action.
        /// </summary>
        public void OnCheckUpdated()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("CheckVersionUpdateAll");
            SendTrackAnlytics("CheckVersionUpdate");
        }

        /// <summary>
        /// The program exits only through whichever subscriber handles the "ExitProgram" key; this
        /// method just publishes the key and logs the action.
        /// </summary>
        public void OnExitProgram()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("ExitProgram");
            SendTrackAnlytics("ExitProgram");
        }

        /// <summary>
        /// Asks for confirmation before leaving the sales screen and navigates to the dashboard
        /// only on a true result. The dialog texts are literal strings set here and are not passed
        /// through Translate.
        /// </summary>
        public async void OnGotoDashboard()
        {

            try
            {
                var view = new CustomConfirmDialogView
                {
                    DataContext = new CustomConfirmDialogViewModel
                    {
                        HeaderText = "ออกจากหน้าขาย",
                        ContentText = "คุณแน่ใจหรือไม่ว่าคุณต้องการออกจากหน้าขาย",
                        YesTextButton = "ยืนยัน",
                        NoTextButton = "ยกเลิก"
                    }
                };

                // Closes whatever dialog is open first, because MaterialDesign's DialogHost.Show
                // fails when its host already shows a dialog.
                DialogHost.CloseDialogCommand.Execute(null, null);

                // The result is cast to bool, so a dialog closed with null or a non-bool value
                // throws here; the catch swallows it and no navigation happens.
                bool resultConfirm = (bool)await DialogHost.Show(view, "RootDialogHost");

                if (resultConfirm)
                {
                    // Navigation and the "Dashboard" analytics event happen only after a confirmed
                    // result.
                    _regionManager.RequestNavigate("ContentRegion", "DashboardView");
                    SendTrackAnlytics("Dashboard");
                }
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// Publishes the "ChangeBranch" key with no analytics event.
        /// </summary>
        public void OnChangeBranch()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("ChangeBranch");
        }

        /// <summary>
        /// Opens the print job history dialog with no parameters and ignores its result.
        /// </summary>
        private void OnPrintJobLogs()
        {
            _dialogService.ShowDialogSafe("PrintJobHistoryView", null, r =>
            {
            });
        }

        public void OnOpenAbout()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("About");
            SendTrackAnlytics("About");
        }

        /// <summary>
        /// Opens the vendor's contact page in the browser through Utility.OpenUrl and logs
        /// "Contact".
        /// </summary>
        public void OnOpenContact()
        {
            Utility.OpenUrl("https://www.vendor.example/aboutus");
            SendTrackAnlytics("Contact");
        }

        public void OnOpenDocument()
        {
            Utility.OpenUrl("https://www.vendor.example/started");
            SendTrackAnlytics("Document");
        }

        /// <summary>
        /// Each settings opener from here on publishes a key and logs an analytics action with the
        /// same name, so renaming one key means changing both the subscriber and the analytics
        /// data.
        /// </summary>
        private void OnOpenShopSettings()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("ShopSettings");
            SendTrackAnlytics("ShopSettings");
        }

        public void OnOpenPrinterSettings()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("PrinterSettings");
            SendTrackAnlytics("PrinterSettings");
        }

        public void OnOpenKitchenDisplaySettings()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("KitchenDisplaySettings");
            SendTrackAnlytics("KitchenDisplaySettings");
        }

        public void OnOpenCustomerDisplaySettings()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("CustomerDisplaySettings");
            SendTrackAnlytics("CustomerDisplaySettings");
        }

        public void OnOpenQueueDisplaySettings()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("QueueDisplaySettings");
            SendTrackAnlytics("QueueDisplaySettings");
        }

        public void OnOpenLanguageSettings()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("LanguageSettings");
            SendTrackAnlytics("LanguageSettings");
        }

        public void OnOpenScanBarCodeSettings()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("ScanBarcodeSettings");
            SendTrackAnlytics("ScanBarcodeSettings");
        }

        public void OnOpenCashDrawerSettings()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("CashDrawerSettings");
            SendTrackAnlytics("CashDrawerSettings");
        }

        public void OnWebHookSettings()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("WebHookSettings");
            SendTrackAnlytics("WebHookSettings");
        }

        public void OnOrderStickerSettings()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("OrderStickerSettings");
            SendTrackAnlytics("OrderStickerSettings");
        }

        public void OnOpenMQTTServerSettings()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("MQTTServerSettings");
            SendTrackAnlytics("MQTTServerSettings");
        }

        public void OnOpenCCTVSettings()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("CCTVSettings");
            SendTrackAnlytics("CCTVSettings");
        }

        public void OnOpenEDCSettings()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("EDCSettings");
            SendTrackAnlytics("EDCSettings");
        }

        public void OnOpenDigitalScaleSettings()
        {
            _ea.GetEvent<MessageSentEvent>().Publish("DigitalScaleSettings");
            SendTrackAnlytics("DigitalScaleSettings");
        }

        /// <summary>
        /// Unlike the key-publishing openers, the fingerprint, banner, kiosk and image-classifier
        /// settings open a dialog directly and send no analytics event.
        /// </summary>
        public void OnOpenFingerPrintSettings()
        {
            var parameters = new DialogParameters();
            _dialogService.ShowDialogSafe("FingerPrintSettingsView", parameters, r =>
            {
            });
        }

        public void OnOpenBannerSettings()
        {
            var parameters = new DialogParameters();
            _dialogService.ShowDialogSafe("BannerSettingsView", parameters, r =>
            {
            });
        }

        /// <summary>
        /// The AI camera suggestion is asked to close before the dialog opens, and is asked to
        /// resume from the close callback, so it stays paused while the dialog is shown.
        /// </summary>
        public void OnOpenImageClassifierSettings()
        {
            _ea.GetEvent<AICameraSuggestionCloseRequestEvent>().Publish();
            var parameters = new DialogParameters();
            // Calls ShowDialog directly rather than ShowDialogSafe, and the resume event is
            // published from the callback when the dialog closes.
            _dialogService.ShowDialog("ImageClassifierSettingsView", parameters, r =>
            {
                _ea.GetEvent<AICameraSuggestionResumeRequestEvent>().Publish();
            });
        }

        /// <summary>
        /// Also uses ShowDialog directly, with empty parameters and an ignored result.
        /// </summary>
        public void OnOpenPauseSaleProductSettings()
        {
            var parameters = new DialogParameters();
            _dialogService.ShowDialog("TempPauseSaleProductSettingView", parameters, r =>
            {
            });
        }

        /// <summary>
        /// The analytics action is "Accessory", not "Purchase", so reports list this command under
        /// that name.
        /// </summary>
        public void OnOpenPurchase()
        {
            Utility.OpenUrl("https://www.vendor.example/accessory");
            SendTrackAnlytics("Accessory");
        }

        /// <summary>
        /// Only publishes LoadingSentEvent with true and logs the action; this method itself clears
        /// no session or settings state.
        /// </summary>
        public void OnLogout()
        {
            _ea.GetEvent<LoadingSentEvent>().Publish(true);
            SendTrackAnlytics("Logout");
        }

        /// <summary>
        /// All menu analytics go under the one event name "MenuView", with the action in the
        /// "EventAction" property, so actions are told apart by that property.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {

            Analytics.TrackEvent("MenuView", new Dictionary<string, string> { { "EventAction", eventAction } });
        }
    }
}
