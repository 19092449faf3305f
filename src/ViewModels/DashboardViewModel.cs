/*
 * Backs the dashboard screen. It holds the bindable shop, staff, language and status state, and it
 * builds two Serilog file loggers and two managed MQTT clients. The constructor stores the
 * injected services, loads banner settings and sets up the loggers and clients. It then creates
 * the commands, event subscriptions, language selection and kitchen history timer, and hands
 * InitialData to a one-second debounce. The user's language choice flows from SelectedLanguage
 * into OnLanguageSelected, while language-change handlers write the _selectedLanguage field
 * directly so they don't re-run it. Fetched notices are cached so the badge can reopen them, and
 * closing the dialog stores a timestamp that suppresses it for six hours.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MQTTnet;
using MQTTnet.Extensions.ManagedClient;
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Properties;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using Serilog.Exceptions;
using Serilog.Exceptions.Core;
using Serilog.Formatting.Json;

namespace solbeto.ViewModels
{
    public partial class DashboardViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Host name passed to ShowAlertDialogAsync so the session-expired alert opens inside the
        /// dashboard's own dialog host.
        /// </summary>
        private const string DASHBOARD_DIALOG_HOST = "DashboardDialogHost";
        private readonly IEventAggregator _ea;
        private readonly IRegionManager _regionManager;
        private readonly IDialogService _dialogService;

        private readonly IShopsRepository _repository;
        private readonly IRestaurantService _restaurantService;
        /// <summary>
        /// Two managed MQTT clients, each created in the constructor from its own factory.
        /// GetIsOBLAREXMode reads the connection state of _mqttRestaurantClient.
        /// </summary>
        private readonly IManagedMqttClient _mqttOblaRexClient;
        private readonly IManagedMqttClient _mqttRestaurantClient;
        private readonly MqttFactory _mqttFactory;
        private readonly MqttFactory _mqttRestaurantFactory;
        /// <summary>
        /// Set in the constructor to ignore null values and unknown members when serializing and
        /// deserializing.
        /// </summary>
        private JsonSerializerSettings serializerSettings;

        private bool _isLoading;
        private bool _isSetSettingPrinter;
        private bool _isHaveNewVersion;
        private Shop _shopSetting;
        private bool _isByPassClockSchedule;
        private bool _isClockIn;
        private bool _isSyncOffline;
        private int _roundClockIn;
        private string _currentIPAddress;
        private string _CurrentLanguage;
        private List<LanguageOption> _languageOptions;
        private LanguageOption _selectedLanguage;
        private int _amountTable;
        private Staff _staff;
        private bool _isEnablePrivateConnect;
        private string _lastSyncOffineText;
        private SolveNorettings _solveNorettings;
        private BannerSetting _bannerSettings;
        private string _bannerPath = "";
        private string _shopTabPageTitle = "";
        private string _dashboardPageTitle = "";
        private string _purchasePageTitle = "";
        private string _version;
        private bool _isEnableMQTTPrivate;
        private bool _isMQTTPrivateChildMode;

        private const string SYSTEM_DRIVE_ROOT = "C:\\";
        /// <summary>
        /// 524,288,000 bytes is 500 × 1024 × 1024, which is 500 MiB. It names the free-space
        /// threshold for the drive at SYSTEM_DRIVE_ROOT.
        /// </summary>
        private const long LOW_DISK_SPACE_THRESHOLD_BYTES = 524288000L;
        private bool _isLowDiskSpaceWarned;
        private string latestVersion;
        private bool _isReloadData;

        public RealmManager _realmManager { get; set; }

        public bool isLoading
        {
            get { return _isLoading; }
            set
            {
                SetProperty(ref _isLoading, value);
            }
        }

        public bool isSetSettingPrinter
        {
            get { return _isSetSettingPrinter; }
            set
            {
                SetProperty(ref _isSetSettingPrinter, value);
            }
        }

        public bool isHaveNewVersion
        {
            get { return _isHaveNewVersion; }
            set { SetProperty(ref _isHaveNewVersion, value); }
        }

        public Shop ShopSetting
        {
            get => _shopSetting;
            set
            {
                SetProperty(ref _shopSetting, value);
            }
        }

        public bool isByPassClockSchedule
        {
            get => _isByPassClockSchedule;
            set
            {
                SetProperty(ref _isByPassClockSchedule, value);
            }
        }
        public bool isClockIn
        {
            get => _isClockIn;
            set
            {
                SetProperty(ref _isClockIn, value);
            }
        }

        public bool isSyncOffline
        {
            get => _isSyncOffline;
            set
            {
                SetProperty(ref _isSyncOffline, value);
            }
        }

        public int RoundClockIn
        {
            get => _roundClockIn;
            set
            {
                SetProperty(ref _roundClockIn, value);
            }
        }

        /// <summary>
        /// A plain public field rather than a property, so changing it raises no PropertyChanged
        /// and bindings won't see it.
        /// </summary>
        public bool isPortrait;

        public string CurrentIPAddress
        {
            get => _currentIPAddress;
            set
            {
                SetProperty(ref _currentIPAddress, value);
            }
        }

        public string CurrentLanguage
        {
            get => _CurrentLanguage;
            set
            {
                SetProperty(ref _CurrentLanguage, value);
            }
        }

        public List<LanguageOption> LanguageOptions
        {
            get => _languageOptions;
            set
            {
                SetProperty(ref _languageOptions, value);
            }
        }

        /// <summary>
        /// Currently selected language from ComboBox. Setting this will trigger language change.
        /// </summary>
        public LanguageOption SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                // A null value is stored but starts no language change. Internal code sets
                // _selectedLanguage and raises PropertyChanged so the ComboBox refreshes without
                // running OnLanguageSelected again.
                SetProperty(ref _selectedLanguage, value);
                if (value != null)
                {
                    OnLanguageSelected(value);
                }
            }
        }

        public int AmountTable
        {
            get => _amountTable;
            set
            {
                SetProperty(ref _amountTable, value);
            }
        }

        public Staff Staff
        {
            get => _staff;
            set
            {
                SetProperty(ref _staff, value);
            }
        }

        public bool isEnablePrivateConnect
        {
            get => _isEnablePrivateConnect;
            set
            {
                SetProperty(ref _isEnablePrivateConnect, value);
            }
        }

        public string LastSyncOffineText
        {
            get => _lastSyncOffineText;
            set
            {
                SetProperty(ref _lastSyncOffineText, value);
            }
        }

        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set
            {
                SetProperty(ref _solveNorettings, value);
            }
        }

        public BannerSetting BannerSettings
        {
            get => _bannerSettings;
            set
            {
                SetProperty(ref _bannerSettings, value);
            }
        }

        public string BannerPath
        {
            get => _bannerPath;
            set
            {
                SetProperty(ref _bannerPath, value);
            }
        }

        public string ShopTabPageTitle
        {
            get => _shopTabPageTitle;
            set
            {
                SetProperty(ref _shopTabPageTitle, value);
            }
        }

        public string DashboardPageTitle
        {
            get => _dashboardPageTitle;
            set
            {
                SetProperty(ref _dashboardPageTitle, value);
            }
        }

        public string PurchasePageTitle
        {
            get => _purchasePageTitle;
            set
            {
                SetProperty(ref _purchasePageTitle, value);
            }
        }

        public string Version
        {
            get => _version;
            set
            {
                SetProperty(ref _version, value);
            }
        }

        public bool isEnableMQTTPrivate
        {
            get => _isEnableMQTTPrivate;
            set
            {
                SetProperty(ref _isEnableMQTTPrivate, value);
            }
        }

        public bool isMQTTPrivateChildMode
        {
            get => _isMQTTPrivateChildMode;
            set
            {
                SetProperty(ref _isMQTTPrivateChildMode, value);
            }
        }

        /// <summary>
        /// Prism's IRegionMemberLifetime: returning true makes the region keep this instance when
        /// navigating away, so timers, clients and cached state survive.
        /// </summary>
        public bool KeepAlive => true;

        private DelegateCommand<object> _toggleSyncOfflineCommand;
        public DelegateCommand<object> ToggleSyncOfflineCommand =>
            _toggleSyncOfflineCommand ?? (_toggleSyncOfflineCommand = new DelegateCommand<object>(OnToggleSyncOffline));

        private void OnToggleSyncOffline(object parameter)
        {
            try
            {
                // The cast throws if the parameter is null or not a bool. The catch then swallows
                // the exception and the saved setting keeps its previous value.
                Settings.Default.isEnableSyncOffline = (bool)parameter;
                Settings.Default.Save();
            }
            catch (Exception)
            {
            }
        }

        // "Close" button on the MA-expired warning popup. Clears both warning flags.
        private DelegateCommand _closeWarningMAExpiredCommand;
        public DelegateCommand CloseWarningMAExpiredCommand =>
            _closeWarningMAExpiredCommand ?? (_closeWarningMAExpiredCommand = new DelegateCommand(OnCloseWarningMAExpired));

        private void OnCloseWarningMAExpired()
        {
            isWarningMAExpire = false;
            isMAExpire = false;
        }

        // The fetched notices are cached here so the badge click can re-open the dialog.
        private List<Notice> _noticeList = new List<Notice>();
        /// <summary>
        /// Passed to NoticeView as the "isOwner" dialog parameter together with the cached notices.
        /// </summary>
        private bool _noticeIsOwner;
        private bool _isShowNoticeBadge;
        public bool isShowNoticeBadge
        {
            get => _isShowNoticeBadge;
            set => SetProperty(ref _isShowNoticeBadge, value);
        }

        private DelegateCommand _openNoticeCommand;
        public DelegateCommand OpenNoticeCommand =>
            _openNoticeCommand ?? (_openNoticeCommand = new DelegateCommand(OnOpenNotice));

        private DelegateCommand _reloadDataCommand;
        /// <summary>
        /// DelegateCommand takes a synchronous action, so the async lambda starts
        /// RefreshPackageBalance and returns before it completes.
        /// </summary>
        public DelegateCommand ReloadDataCommand =>
          _reloadDataCommand ?? (_reloadDataCommand = new DelegateCommand(async () => { await RefreshPackageBalance(); }));
        private void OnOpenNotice()
        {
            ShowNoticeDialog();
        }

        /// <summary>
        /// Loads the package balance and handles three outcomes. On a session expiry it alerts,
        /// logs out and navigates to login. On another failure it stores the returned data and
        /// stops without a toast. On success it stores the balance and shows a success toast after
        /// a one-second pause.
        /// </summary>
        private async Task RefreshPackageBalance()
        {
            ShowLoading();
            Log.Information($"RefreshPackageBalance: refresh begin");

            var getPackageBalance = await _repository.LoadUserPackageBalancesAsync();

            if (getPackageBalance.success == 0)
            {
                // Session expiry is detected by either HTTP 401 or an exact, case-sensitive match
                // on the message "session expired".
                if (getPackageBalance.code == 401 || (getPackageBalance.message != null && getPackageBalance.message.Equals("session expired")))
                {
                    Utility.Instance.NotifySessionExpiredFromApi("DashboardViewModel.OnLoadData",
                        getPackageBalance.code, getPackageBalance.success, getPackageBalance.message);
                    // Loading is hidden before the alert so the alert is not covered. The alert is
                    // awaited, so the logout steps below run only after it returns.
                    HideLoading();
                    await Utility.Instance.ShowAlertDialogAsync(
                        "DialogConfirmErrorCommonTitle".Translate(),
                        getPackageBalance.message, "", DASHBOARD_DIALOG_HOST);
                    // Local data is cleared before ClearCacheSentEvent is published and LoginView
                    // is requested, so listeners and the login screen start from the cleared
                    // state.
                    await Utility.Instance.ClearDataLogoutAsync();
                    _ea.GetEvent<ClearCacheSentEvent>().Publish();
                    _regionManager.RequestNavigate("ContentRegion", "LoginView");
                    return;
                }
                // As when offline, a failed reload leaves no balance, so package checks fail open.
                Utility.Instance.PackageBalance = getPackageBalance.data;
                Log.Information($"RefreshPackageBalance: refresh failed");
                HideLoading();
                return;
            }

            Utility.Instance.PackageBalance = getPackageBalance.data;
            Log.Information($"RefreshPackageBalance: refresh successfully ");
            // The one-second pause keeps the loading indicator visible briefly before the
            // completion toast appears.
            await Task.Delay(1000);
            HideLoading();
            Utility.Instance.ShowToast("ReloadDataComplete".Translate(), Model.ToastMessageType.Success);
        }
        /// <summary>
        /// With a null or empty cache no dialog opens. When the dialog closes, the badge stays
        /// visible so it can reopen the notices, and the close time is recorded without awaiting.
        /// </summary>
        private void ShowNoticeDialog()
        {
            if (_noticeList == null || _noticeList.Count == 0)
            {
                return;
            }

            var parameters = new DialogParameters();
            parameters.Add("Notices", _noticeList);
            parameters.Add("isOwner", _noticeIsOwner);

            _dialogService.ShowDialogSafe("NoticeView", parameters, r =>
            {
                isShowNoticeBadge = true;
                // The task is discarded, so RecordNoticeDialogClosed handles its own failures by
                // logging them to the error log.
                _ = RecordNoticeDialogClosed();
            });
        }

        /// <summary>
        /// Records the moment the user dismissed the notice popup so a second login within
        ///  the suppression window (6h) doesn't re-open it.
        /// </summary>
        private async Task RecordNoticeDialogClosed()
        {
            try
            {
                // A missing ExtraSettingsObj is replaced with a fresh ExtraSettings, which keeps
                // only the new timestamp. Any exception, including a null SolveNorettings, is
                // caught and logged.
                var extraSettings = SolveNorettings.ExtraSettingsObj ?? new ExtraSettings();
                extraSettings.noticeDialogClosedAtTicks = DateTime.UtcNow.Ticks;
                SolveNorettings.ExtraSettingsObj = extraSettings;
                // Persists the extraSettings member of SolveNorettings to the "extraSettings"
                // field through SQLiteHelper. It then mirrors the updated object into
                // Utility.Instance so other readers see the new timestamp.
                await SQLiteHelper.Instance.UpdateField("extraSettings",
                  SolveNorettings.extraSettings);
                Utility.Instance.SolveNorettings = SolveNorettings;
            }
            catch (Exception ex)
            {
                _logError.Error(ex, "Error saving notice dialog closed timestamp: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true if the user dismissed the notice popup within the last 6 hours.
        /// </summary>
        private bool IsWithinNoticeSuppressionWindow()
        {
            // A null SolveNorettings or ExtraSettingsObj yields 0, and then the method returns
            // false.
            long ticks = SolveNorettings?.ExtraSettingsObj?.noticeDialogClosedAtTicks ?? 0;
            if (ticks <= 0)
                return false;
            try
            {
                var closedAtUtc = new DateTime(ticks, DateTimeKind.Utc);
                // Example: closed at 10:00 UTC and checked at 15:59 gives 5h59m, which is under
                // 6h, so true. At 16:00 the difference equals 6h, so false. A timestamp later than
                // now gives a negative difference and also returns true.
                return (DateTime.UtcNow - closedAtUtc) < TimeSpan.FromHours(6);
            }
            catch
            {
                // Reached when ticks exceed DateTime.MaxValue.Ticks, since the DateTime
                // constructor then throws ArgumentOutOfRangeException.
                return false;
            }
        }

        /// <summary>
        /// Utility gets the code in lowercase while CurrentLanguage keeps the option's original
        /// case. The front-end event is published before the UI culture switches.
        /// </summary>
        private void OnLanguageSelected(LanguageOption languageOption)
        {
            if (languageOption == null) return;
            var cultureTag = Utility.Instance.GetCultureInfoBy(languageOption.Code);
            Utility.Instance.CurrentLanguageCode = languageOption.Code.ToLower();

            CurrentLanguage = languageOption.Code;

            _ea.GetEvent<ChangeLanguageToFrontEndEvent>().Publish(Utility.Instance.CurrentLanguageCode);

            // Dispatcher.Invoke runs synchronously on the UI thread. If the culture tag is
            // invalid, CultureInfo throws, the catch ignores it, and the setting is not saved.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    Localization.TranslationManager.Instance.CurrentLanguage = new CultureInfo(cultureTag);
                    Settings.Default.LanguageTag = cultureTag;
                    Settings.Default.Save();
                }
                catch (Exception)
                {
                }
            });
        }

        #region CheckVersion Update
        /// <summary>
        /// Used in the constructor to debounce the first InitialData call.
        /// </summary>
        private DispatcherTimer initDT = new DispatcherTimer();
        #endregion
        /// <summary>
        /// One DispatcherTimer per dashboard area, each created with the instance.
        /// </summary>
        private DispatcherTimer dashboardDT = new DispatcherTimer();
        private DispatcherTimer stockDT = new DispatcherTimer();
        private DispatcherTimer ecommerceDT = new DispatcherTimer();
        private DispatcherTimer shopDT = new DispatcherTimer();
        private DispatcherTimer kioskDT = new DispatcherTimer();
        private DispatcherTimer purchaseDT = new DispatcherTimer();

        public List<KitchenDisplayData> KitchenDisplayList
        {
            get => _kitchenDisplayList;
            set
            {
                SetProperty(ref _kitchenDisplayList, value);
            }
        }

        public List<PauseSale> TitleTableList
        {
            get => _titleTableList;
            set
            {
                SetProperty(ref _titleTableList, value);
            }
        }

        public List<PauseSaleGroup> Groups
        {
            get => _groups;
            set
            {
                SetProperty(ref _groups, value);
            }
        }

        private DispatcherTimer kitchenPauseSaleTimer;
        private List<KitchenDisplayData> _kitchenDisplayList;
        private List<PauseSale> _titleTableList;
        private List<PauseSaleGroup> _groups;

        /// <summary>
        /// True only when the restaurant service is connected and both the private MQTT flag and
        /// the parent-mode flag are set.
        /// </summary>
        private bool GetIsPrivateMode()
        {
            // The connection is checked first, so SolveNorettings is only read while the client
            // is connected. It must not be null at that point.
            return _restaurantService.IsClientConnected() && SolveNorettings.isEnableMQTTPrivate && SolveNorettings.isMQTTPrivateParentMode;
        }

        /// <summary>
        /// True only when _mqttRestaurantClient is connected and both the POSPOS enable flag and
        /// the parent-mode flag are set. As in GetIsPrivateMode, &amp;&amp; reads the flags only
        /// after the connection check passes.
        /// </summary>
        private bool GetIsOBLAREXMode()
        {
            return _mqttRestaurantClient.IsConnected && SolveNorettings.isEnableMQTTPOSPOS && SolveNorettings.isMQTTPOSPOSParentMode;
        }

        /// <summary>
        /// General log and error log, both built in the constructor and writing into the same Logs
        /// folder.
        /// </summary>
        private Serilog.Core.Logger _log;
        private Serilog.Core.Logger _logError;
        // Deferral before post-login compaction, plus a static gate so multiple
        // instances can't run concurrent compactions.
        private const int CompactionDeferSeconds = 60;
        private static int _compactScheduled;

        #region Maintenance Alert

        /// <summary>
        /// Maintenance-alert state. OnCloseWarningMAExpired clears the warning and expiry flags
        /// through their properties.
        /// </summary>
        private DateTime _maExpireDate;
        private bool _isWarningMAExpire = false;
        private bool _isMAExpire = false;

        #endregion

        public DashboardViewModel(IRegionManager regionManager, IEventAggregator ea, IDialogService dialogService, IShopsRepository repository, IRestaurantService restaurantService)
        {
            _ea = ea;
            _regionManager = regionManager;
            _dialogService = dialogService;
            _repository = repository;
            _restaurantService = restaurantService;
            LoadBannerSettings();
            // Resolves to the LocalApplicationData folder plus OBLAREX\Logs, which both loggers
            // write into.
            string path = Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
     "OBLAREX",
            "Logs"
   );

            // Writes to %LocalAppData%\OBLAREX\Logs. shared: true lets several processes append
            // to the same file. The file rolls daily and the last 14 are kept. Once a file reaches
            // its size limit, Serilog drops further events until the next day's file.
            _log = new LoggerConfiguration()
   .WriteTo.File(
     Path.Combine(path, "log.txt"),
    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
    fileSizeLimitBytes: 1024 * 1024 * 1024,  // 1 GB per file
    shared: true,
    rollingInterval: RollingInterval.Day,
       retainedFileCountLimit: 14
   )
   .CreateLogger();

            // Error log in JSON with full exception details destructured. renderMessage includes
            // the formatted text, and each entry ends with a blank line. It uses the same 1 GB
            // limit, sharing and daily rolling as the general log, but keeps 7 files instead of
            // 14.
            _logError = new LoggerConfiguration().Enrich.WithExceptionDetails(new DestructuringOptionsBuilder().WithDefaultDestructurers())
        .WriteTo
        .File(new JsonFormatter(closingDelimiter: "\n\n", renderMessage: true), Path.Combine(path, "error.txt"),
        fileSizeLimitBytes: 1024 * 1024 * 1024,  // 1 GB per file
        shared: true,
        rollingInterval: RollingInterval.Day,
        retainedFileCountLimit: 7
        )
  .CreateLogger();

            _realmManager = new RealmManager();
            KitchenDisplayList = new List<KitchenDisplayData>();
            TitleTableList = new List<PauseSale>();
            _mqttFactory = new MqttFactory();
            _mqttRestaurantFactory = new MqttFactory();
            // The managed clients are only created here; this constructor does not start them.
            _mqttOblaRexClient = _mqttFactory.CreateManagedMqttClient();
            _mqttRestaurantClient = _mqttRestaurantFactory.CreateManagedMqttClient();
            Version = Utility.Instance.Version;
            serializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore
            };
            // Commands are created before events and language so every bound command exists when
            // subscriptions and the initial SelectedLanguage notification fire.
            InitialDelegateCommand();
            InitialEvents();
            InitialLanguage();
            DispatcherTimerKitchenPauseSale();

            // InitialData is passed to the Debounce helper on initDT with a one-second interval
            // instead of being called directly from the constructor.
            initDT.Debounce(() => {
                InitialData();
            }, TimeSpan.FromSeconds(1), false);
        }

        /// <summary>
        /// Sets the _selectedLanguage field directly, so startup triggers no front-end event,
        /// culture switch or settings save. If the detected code isn't listed, the first option is
        /// shown, but CurrentLanguage and Utility keep the detected code. With an empty list the
        /// selection stays null.
        /// </summary>
        private void InitialLanguage()
        {
            LanguageOptions = Utility.Instance.GetFilteredLanguageOptions();
            CurrentLanguage = Utility.Instance.GetLangCodeByCultureInfo(Localization.TranslationManager.Instance.CurrentLanguage.Name);
            _selectedLanguage = LanguageOptions.FirstOrDefault(x => x.Code == CurrentLanguage);

            // Fallback: if the current language isn't available, pick the first option
            // so the ComboBox always has something to render.
            if (_selectedLanguage == null && LanguageOptions.Count > 0)
            {
                _selectedLanguage = LanguageOptions.First();
            }

            Utility.Instance.CurrentLanguageCode = CurrentLanguage;
            RaisePropertyChanged(nameof(SelectedLanguage));
        }

        /// <summary>
        /// Re-derives the code from the active culture and moves the selection only when a
        /// different matching option exists. With no match, the old selection stays. Writing the
        /// field avoids re-running OnLanguageSelected and setting the culture again.
        /// </summary>
        private void OnTranslationLanguageChanged(object sender, EventArgs e)
        {
            CurrentLanguage = Utility.Instance.GetLangCodeByCultureInfo(Localization.TranslationManager.Instance.CurrentLanguage.Name);
            var selected = LanguageOptions?.FirstOrDefault(x => x.Code == CurrentLanguage);
            if (selected != null && !ReferenceEquals(selected, _selectedLanguage))
            {
                _selectedLanguage = selected;
                RaisePropertyChanged(nameof(SelectedLanguage));
            }
        }

        /// <summary>
        /// Reloads the filtered options and re-selects the current code from the new list. If that
        /// code is gone, it falls back to the first option and updates CurrentLanguage and Utility,
        /// but it does not switch the culture or save settings. With an empty list neither branch
        /// runs and the old selection object remains.
        /// </summary>
        private void OnLanguageSettingsChanged()
        {
            LanguageOptions = Utility.Instance.GetFilteredLanguageOptions();
            var selected = LanguageOptions.FirstOrDefault(x => x.Code == CurrentLanguage);
            if (selected != null)
            {
                _selectedLanguage = selected;
            }
            else if (LanguageOptions.Count > 0)
            {
                _selectedLanguage = LanguageOptions.First();
                CurrentLanguage = _selectedLanguage.Code;
                Utility.Instance.CurrentLanguageCode = CurrentLanguage;
            }

            RaisePropertyChanged(nameof(SelectedLanguage));
        }

        private void DispatcherTimerKitchenPauseSale()
        {
            // TimeSpan(0,0,30,0) means days, hours, minutes and seconds, so 30 minutes. This
            // DispatcherTimer constructor starts the timer at once, and ticks run at Background
            // priority on the thread that built the view model.
            kitchenPauseSaleTimer = new DispatcherTimer(new TimeSpan(0, 0, 30, 0), DispatcherPriority.Background, KitchenPauseSale_Tick, Dispatcher.CurrentDispatcher);
        }

        /// <summary>
        /// An async void handler has no caller to receive its errors, so failures from the
        /// backup-and-delete are caught here and written to the error log.
        /// </summary>
        private async void KitchenPauseSale_Tick(object sender, EventArgs e)
        {
            try
            {
                await BackupAndDeleteKitchenDisplayHistory();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        public DelegateCommand ExitProgramCommand { get; private set; }
        public DelegateCommand OpenCheckVersionUpdateCommand { get; private set; }
        public DelegateCommand OpenPrinterSettingsCommand { get; private set; }
        public DelegateCommand OpenImageClassifierSettingsCommand { get; private set; }
        public DelegateCommand GotoPageCommand { get; private set; }
        public DelegateCommand OpenKioskModeCommand { get; private set; }
        public DelegateCommand OpenEcommerceCommand { get; private set; }
        public DelegateCommand OpenPurchaseOrderCommand { get; private set; }
        public DelegateCommand GotoDashboardPageCommand { get; private set; }
        public DelegateCommand GotoStockPageCommand { get; private set; }
        public DelegateCommand ClickEnableDeveloperModeCommand { get; private set; }
        public DelegateCommand ClickCloseDeveloperModeCommand { get; private set; }

        /// <summary>
        /// OpenPurchaseOrderCommand, GotoPageCommand and GotoDashboardPageCommand share
        /// OnCanGotoShopTabsPage as their CanExecute check. It is re-evaluated only when those
        /// commands raise CanExecuteChanged.
        /// </summary>
        private void InitialDelegateCommand()
        {
            ExitProgramCommand = new DelegateCommand(OnExitProgram);
            OpenCheckVersionUpdateCommand = new DelegateCommand(OnOpenCheckVersionUpdate);
            OpenPrinterSettingsCommand = new DelegateCommand(OnOpenPrinterSettings);
            OpenImageClassifierSettingsCommand = new DelegateCommand(OnOpenImageClassifierSettings);
            OpenEcommerceCommand = new DelegateCommand(OnOpenEcommerce);
            OpenPurchaseOrderCommand = new DelegateCommand(OpenPurchaseOrder, OnCanGotoShopTabsPage);
            GotoPageCommand = new DelegateCommand(OnGotoShopTabsPage, OnCanGotoShopTabsPage);
            OpenKioskModeCommand = new DelegateCommand(OpenKioskMode);
            GotoDashboardPageCommand = new DelegateCommand(OnGotoDashboardTabsPage, OnCanGotoShopTabsPage);
            GotoStockPageCommand = new DelegateCommand(OnGotoStockTabsPage);
            ClickEnableDeveloperModeCommand = new DelegateCommand(() =>
            {
            });
            ClickCloseDeveloperModeCommand = new DelegateCommand(() =>
            {
            });
        }
    }
}
