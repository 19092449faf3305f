/*
 * Edits the order-mode settings in a Prism dialog, from loading the stored values to saving them.
 * OnDialogOpened copies the stored SolveNorettings values into bindable properties, and LoadData
 * fills the shop, the package balance and the business types without being awaited. Property
 * setters cascade so that the private and OBLAREX broker families cancel each other, and the
 * toggle commands only flip flags. The save command checks the E-Menu package first. It then
 * either goes through OnCheckSaveSettings, which validates and may ask to delete held bills, or
 * calls SaveSettings directly. SaveSettings builds the MqttPauseSale payload, checks package
 * limits, writes SolveNorettings to SQLite, publishes events and closes with OK.
 */
using MaterialDesignThemes.Wpf;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AppCenter.Analytics;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Dialog view model for order-mode settings. It loads from SolveNorettings on open, validates
    /// and checks package limits on save, and clears held bills when enabling or disabling needs
    /// it.
    /// </summary>
    public class MQTTServerSettingsViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Identifier of the DialogHost that every alert, confirm and package-limit popup here
        /// opens on. DialogHost.Show needs a host with this identifier in the open view.
        /// </summary>
        private const string MQTT_SERVER_SETTINGS_DIALOG_HOST = "MQTTServerSettingsDialogHost";
        //Inherit
        #region Properties Diolag-Aware
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Closing is never blocked. Unsaved edits are simply dropped.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Nothing is torn down when the dialog closes.
        /// </summary>
        public void OnDialogClosed()
        {
        }

        #endregion

        //Instance
        #region Private Instance
        readonly IEventAggregator _ea;
        /// <summary>
        /// Used only to open the table-naming dialog in OnSettingNameRestaurantTable.
        /// </summary>
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Read in LoadData to fill ShopSetting.
        /// </summary>
        private readonly IShopsRepository _repository;
        private readonly RealmManager _realmManager;
        /// <summary>
        /// File logger built in the constructor. WriteLogInfomationFile writes to it for held-bill
        /// deletions and saved settings.
        /// </summary>
        private Serilog.Core.Logger _log;
        #endregion
        //Loading
        #region Loading

        private bool _isLoading;
        /// <summary>
        /// Raised and lowered by ShowLoading and HideLoading around LoadData.
        /// </summary>
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }
        #endregion

        #region Header
        /// <summary>
        /// Placeholder only. OnDialogOpened replaces it with the translated title plus the app
        /// version.
        /// </summary>
        private string _title = "ตั้งค่าโหมดร้านอาหาร";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        #endregion

        #region Restaurant Mode

        /// <summary>
        /// Master switch that gates isEnable, both package checks and which confirm branch
        /// OnCheckSaveSettings takes.
        /// </summary>
        private bool _isEnableRestaurant;
        public bool isEnableRestaurant
        {
            get { return _isEnableRestaurant; }
            set { SetProperty(ref _isEnableRestaurant, value); }
        }

        private string _deviceName;

        public string DeviceName
        {
            get { return _deviceName; }
            set { SetProperty(ref _deviceName, value); }
        }

        /// <summary>
        /// OnDialogOpened fills this with three options whose Ids are 1, 2 and 4.
        /// </summary>
        private ObservableCollection<NoteDefaultOption> _noteDefaultList;
        public ObservableCollection<NoteDefaultOption> NoteDefaultList
        {
            get { return _noteDefaultList; }
            set { SetProperty(ref _noteDefaultList, value); }
        }

        /// <summary>
        /// Starts from the stored value, or 1 when that is zero or negative. SaveSettings writes it
        /// both to SolveNorettings and to the MQTT payload.
        /// </summary>
        private int _noteDefaultValue;
        public int NoteDefaultValue
        {
            get { return _noteDefaultValue; }
            set { SetProperty(ref _noteDefaultValue, value); }
        }

        private ObservableCollection<string> _businessTypeList;

        /// <summary>
        /// LoadData fills this with four fixed names. Common is one of them, and choosing Common as
        /// ModeType triggers the reset in that setter.
        /// </summary>
        public ObservableCollection<string> BusinessTypeList
        {
            get { return _businessTypeList; }
            set { SetProperty(ref _businessTypeList, value); }
        }

        private string _businessType;

        /// <summary>
        /// Falls back to "Restaurant" on open when the stored value is null.
        /// </summary>
        public string BusinessType
        {
            get { return _businessType; }
            set { SetProperty(ref _businessType, value); }
        }

        private int _defaultCustomerAmountPerTable;

        /// <summary>
        /// Passed into the payload as it stands. Nothing here validates it.
        /// </summary>
        public int DefaultCustomerAmountPerTable
        {
            get { return _defaultCustomerAmountPerTable; }
            set { SetProperty(ref _defaultCustomerAmountPerTable, value); }
        }

        private string _modeType;

        public string ModeType
        {
            get { return _modeType; }
            set
            {
                SetProperty(ref _modeType, value);
                // string.Equals is ordinal and case-sensitive, so only the exact text "Common"
                // resets the fields below. Every other mode leaves them untouched.
                if (value.Equals("Common"))
                {
                    // Each flag below is set to false. Setters only cross-clear on true, so these
                    // assignments trigger no cascade. The private broker flags are not touched by
                    // this reset.
                    isShowTableNameHistoryBill = false;
                    // "0" rather than blank keeps AmountTable parseable by int.TryParse in
                    // OnCheckSaveSettings.
                    AmountTable = "0";
                    ServiceChargeRate = "";
                    isExceptAtStore = false;
                    isExceptTakeAway = false;
                    isEnableMQTTPOSPOS = false;
                    isMQTTPOSPOSParentMode = false;
                    isMQTTPOSPOSChildMode = false;
                    isEnableCashier = false;
                    // A null selection makes SaveSettings store an empty display screen name.
                    SelectedScreen = null;
                }
            }
        }

        private string _eMenuQRCodeType;
        public string EMenuQRCodeType
        {
            get { return _eMenuQRCodeType; }
            set
            {
                SetProperty(ref _eMenuQRCodeType, value);
                // Only switching to "Dynamic" forces the flag off. Switching back to another type
                // does not restore it.
                if (value.Equals("Dynamic"))
                {
                    isAllowOpenTableFromEMenu = false;
                }
            }
        }

        #region MQTT Config
        private bool _isEnableMQTTPrivate;
        public bool isEnableMQTTPrivate
        {
            get { return _isEnableMQTTPrivate; }
            set
            {
                SetProperty(ref _isEnableMQTTPrivate, value);
                // The private and OBLAREX broker families are kept mutually exclusive. Only a
                // true value clears the other family, so turning one off leaves the other as it
                // is.
                if (value)
                {
                    // The cross-clearing assigns only false, and false never triggers clearing, so
                    // these setters cannot recurse into one another.
                    isEnableMQTTPOSPOS = false;
                    isMQTTPOSPOSParentMode = false;
                    isMQTTPOSPOSChildMode = false;
                }
            }
        }

        private bool _isMQTTPrivateParentMode;
        public bool isMQTTPrivateParentMode
        {
            get { return _isMQTTPrivateParentMode; }
            set
            {
                SetProperty(ref _isMQTTPrivateParentMode, value);
                // Becoming a private parent replaces CurrentIPAddress with the local address,
                // discarding any typed host. It also clears the OBLAREX family and forces the
                // cashier on.
                if (value)
                {
                    CurrentIPAddress = Utility.Instance.GetLocalIPAddress(); ;
                    isEnableMQTTPOSPOS = false;
                    isMQTTPOSPOSParentMode = false;
                    isMQTTPOSPOSChildMode = false;
                    isEnableCashier = true;
                }
            }
        }
        private bool _isMQTTPrivateChildMode;
        public bool isMQTTPrivateChildMode
        {
            get { return _isMQTTPrivateChildMode; }
            set
            {
                SetProperty(ref _isMQTTPrivateChildMode, value);
                // A private child keeps whatever host is in CurrentIPAddress. SaveSettings
                // requires that host to be a valid IPv4 address.
                if (value)
                {
                    isEnableMQTTPOSPOS = false;
                    isMQTTPOSPOSParentMode = false;
                    isMQTTPOSPOSChildMode = false;
                }
            }
        }

        //MQTT OBLAREX
        private bool _isEnableMQTTPOSPOS;
        /// <summary>
        /// Mirror of isEnableMQTTPrivate. Only a true value clears the private family.
        /// </summary>
        public bool isEnableMQTTPOSPOS
        {
            get
            {
                return _isEnableMQTTPOSPOS;
            }
            set
            {
                SetProperty(ref _isEnableMQTTPOSPOS, value);
                if (value)
                {
                    isEnableMQTTPrivate = false;
                    isMQTTPrivateParentMode = false;
                    isMQTTPrivateChildMode = false;
                }
            }
        }

        private bool _isMQTTPOSPOSParentMode;
        public bool isMQTTPOSPOSParentMode
        {
            get { return _isMQTTPOSPOSParentMode; }
            set
            {
                SetProperty(ref _isMQTTPOSPOSParentMode, value);
                if (value)
                {
                    isEnableMQTTPrivate = false;
                    isMQTTPrivateParentMode = false;
                    isMQTTPrivateChildMode = false;
                    // As with the private parent, a OBLAREX parent turns the cashier on.
                    isEnableCashier = true;
                }
            }
        }

        private bool _isMQTTPOSPOSChildMode;
        public bool isMQTTPOSPOSChildMode
        {
            get { return _isMQTTPOSPOSChildMode; }
            set
            {
                SetProperty(ref _isMQTTPOSPOSChildMode, value);
                // Unlike the parent role, the OBLAREX child leaves isEnableCashier as it is.
                if (value)
                {
                    isEnableMQTTPrivate = false;
                    isMQTTPrivateParentMode = false;
                    isMQTTPrivateChildMode = false;
                }
            }
        }
        #endregion

        private bool _isShowTableNameHistoryBill;
        /// <summary>
        /// Cleared by the Common mode reset. Otherwise it only flips through its toggle and is
        /// saved in the payload.
        /// </summary>
        public bool isShowTableNameHistoryBill
        {
            get { return _isShowTableNameHistoryBill; }
            set { SetProperty(ref _isShowTableNameHistoryBill, value); }
        }


        private bool _isEnableCashier;
        /// <summary>
        /// Forced true by both parent setters. SaveSettings also forces it true for a parent or
        /// when no broker is on, so only a child role can save it as false.
        /// </summary>
        public bool isEnableCashier
        {
            get { return _isEnableCashier; }
            set { SetProperty(ref _isEnableCashier, value); }
        }

        /// <summary>
        /// isExceptAtStore and isExceptTakeAway are both cleared by the Common reset and travel
        /// only in the payload.
        /// </summary>
        private bool _isExceptAtStore;
        public bool isExceptAtStore
        {
            get { return _isExceptAtStore; }
            set { SetProperty(ref _isExceptAtStore, value); }
        }

        private bool _isExceptTakeAway;
        public bool isExceptTakeAway
        {
            get { return _isExceptTakeAway; }
            set { SetProperty(ref _isExceptTakeAway, value); }
        }

        private string _serviceChargeRate;
        /// <summary>
        /// Kept as text so the box can be blank, which means no rate. Parsing uses the current
        /// culture, so the decimal separator follows the machine settings.
        /// </summary>
        public string ServiceChargeRate
        {
            get { return _serviceChargeRate; }
            set { SetProperty(ref _serviceChargeRate, value); }
        }

        private string _currentIPAddress;
        /// <summary>
        /// Saved trimmed as HostMQTT. It is validated as IPv4 only when the device is a private
        /// child.
        /// </summary>
        public string CurrentIPAddress
        {
            get { return _currentIPAddress; }
            set { SetProperty(ref _currentIPAddress, value); }
        }


        private string _amountTable;
        /// <summary>
        /// Text so it can be blank. It loads blank when the stored count is zero and must parse as
        /// an int wherever a table count is required.
        /// </summary>
        public string AmountTable
        {
            get { return _amountTable; }
            set { SetProperty(ref _amountTable, value); }
        }

        private SolveNorettings _solveNorettings;
        /// <summary>
        /// Settings record taken from Utility.Instance on open. Several methods edit it in place,
        /// and SaveSettings writes it to SQLite at the end.
        /// </summary>
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        private Shop _shopSetting;
        /// <summary>
        /// Filled by LoadData and handed to the table-naming dialog.
        /// </summary>
        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }

        private UserPackageBalancesData _packageBalance;
        /// <summary>
        /// When this is null, both the E-Menu check and the restaurant package check are skipped.
        /// </summary>
        public UserPackageBalancesData PackageBalance
        {
            get { return _packageBalance; }
            set { SetProperty(ref _packageBalance, value); }
        }

        private int _defaultBuffetTimeLimit;

        /// <summary>
        /// Passed straight into the payload.
        /// </summary>
        public int DefaultBuffetTimeLimit
        {
            get { return _defaultBuffetTimeLimit; }
            set { SetProperty(ref _defaultBuffetTimeLimit, value); }
        }

        private int _buffetWarningTimeEnd;

        /// <summary>
        /// Loaded as 3 when the stored value is zero or negative.
        /// </summary>
        public int BuffetWarningTimeEnd
        {
            get { return _buffetWarningTimeEnd; }
            set { SetProperty(ref _buffetWarningTimeEnd, value); }
        }

        private bool _isAllowOpenTableFromEMenu;
        /// <summary>
        /// Forced off whenever EMenuQRCodeType becomes "Dynamic".
        /// </summary>
        public bool isAllowOpenTableFromEMenu
        {
            get { return _isAllowOpenTableFromEMenu; }
            set { SetProperty(ref _isAllowOpenTableFromEMenu, value); }
        }

        private bool _isAllowMoveOrderToOpenedTable;
        public bool isAllowMoveOrderToOpenedTable
        {
            get { return _isAllowMoveOrderToOpenedTable; }
            set { SetProperty(ref _isAllowMoveOrderToOpenedTable, value); }
        }

        private bool _isShowResetAlertStatusButton;
        public bool isShowResetAlertStatusButton
        {
            get { return _isShowResetAlertStatusButton; }
            set { SetProperty(ref _isShowResetAlertStatusButton, value); }
        }

        private bool _isShowOrderStaffInPaper;
        public bool isShowOrderStaffInPaper
        {
            get { return _isShowOrderStaffInPaper; }
            set { SetProperty(ref _isShowOrderStaffInPaper, value); }
        }

        private bool _isShowActualTotalCountsInOrderReceipt;
        public bool isShowActualTotalCountsInOrderReceipt
        {
            get { return _isShowActualTotalCountsInOrderReceipt; }
            set { SetProperty(ref _isShowActualTotalCountsInOrderReceipt, value); }
        }

        private bool _isEnableCustomTableLayout;
        public bool isEnableCustomTableLayout
        {
            get { return _isEnableCustomTableLayout; }
            set { SetProperty(ref _isEnableCustomTableLayout, value); }
        }

        private bool _isEnableClientOrderSound;
        public bool isEnableClientOrderSound
        {
            get { return _isEnableClientOrderSound; }
            set { SetProperty(ref _isEnableClientOrderSound, value); }
        }

        private bool _enableQuickSaleToProductPricingZero;
        /// <summary>
        /// This flag, together with isShowActualTotalCountsInOrderReceipt,
        /// isEnableCustomTableLayout and isEnableClientOrderSound, lives in ExtraSettingsObj rather
        /// than in the payload.
        /// </summary>
        public bool enableQuickSaleToProductPricingZero
        {
            get { return _enableQuickSaleToProductPricingZero; }
            set { SetProperty(ref _enableQuickSaleToProductPricingZero, value); }
        }

        private bool _isPayBeforeSelectingTable;
        public bool isPayBeforeSelectingTable
        {
            get { return _isPayBeforeSelectingTable; }
            set { SetProperty(ref _isPayBeforeSelectingTable, value); }
        }

        private bool _isAllowChangeBuffetTimeLimit;
        public bool isAllowChangeBuffetTimeLimit
        {
            get { return _isAllowChangeBuffetTimeLimit; }
            set { SetProperty(ref _isAllowChangeBuffetTimeLimit, value); }
        }

        private bool _isRequiredAtLeastOrderOneItemBeforeTableSelection;
        public bool isRequiredAtLeastOrderOneItemBeforeTableSelection
        {
            get { return _isRequiredAtLeastOrderOneItemBeforeTableSelection; }
            set { SetProperty(ref _isRequiredAtLeastOrderOneItemBeforeTableSelection, value); }
        }

        private ObservableCollection<ScreenItem> _screenList;
        /// <summary>
        /// First entry is a "Disable" placeholder, followed by one entry per monitor found on open.
        /// </summary>
        public ObservableCollection<ScreenItem> ScreenList
        {
            get { return _screenList; }
            set { SetProperty(ref _screenList, value); }
        }

        private ScreenItem _selectedScreen;
        /// <summary>
        /// Saved as RestaurantDisplayScreenName unless it is null or the placeholder, either of
        /// which saves an empty name.
        /// </summary>
        public ScreenItem SelectedScreen
        {
            get { return _selectedScreen; }
            set { SetProperty(ref _selectedScreen, value); }
        }
        #endregion

        /// <summary>
        /// Each toggle command flips one flag through its On... handler. Nothing is persisted until
        /// a save runs.
        /// </summary>
        public DelegateCommand ToggleAllowOpenTableFromEMenuCommand { get; private set; }
        public DelegateCommand ToggleAllowMoveOrderToOpenedTableCommand { get; private set; }
        public DelegateCommand ToggleRequiredAtLeastOrderOneItemBeforeTableSelection { get; private set; }
        public DelegateCommand ToggleShowResetAlertStatusButton { get; private set; }
        public DelegateCommand ToggleShowOrderStaffInPaperCommand { get; private set; }
        public DelegateCommand ToggleShowActualTotalCountsInOrderReceiptCommand { get; private set; }
        public DelegateCommand ToggleEnableCustomTableLayoutCommand { get; private set; }
        public DelegateCommand ToggleEnableClientOrderSoundCommand { get; private set; }
        public DelegateCommand ToggleEnableQuickSaleToProductPricingZeroCommand { get; private set; }
        public DelegateCommand ToggleAllowChangeBuffetTimeLimit { get; private set; }
        public DelegateCommand TogglePayBeforeSelectingTable { get; private set; }
        public DelegateCommand ToggleEnableRestaurantCommand { get; private set; }
        public DelegateCommand ToggleEnableMQTTCommand { get; private set; }
        public DelegateCommand ToggleEnableMQTTPOSPOSCommand { get; private set; }
        public DelegateCommand ToggleExceptAtStoreCommand { get; private set; }
        public DelegateCommand ToggleExceptTakeAwayCommand { get; private set; }
        public DelegateCommand ToggleShowTableNameHistoryBillCommand { get; private set; }
        public DelegateCommand ToggleEnableCashierCommand { get; private set; }
        public DelegateCommand SettingNameRestaurantTableCommand { get; private set; }

        public DelegateCommand StopServerCommand { get; private set; }
        public DelegateCommand SaveSettingsCommand { get; private set; }
        public DelegateCommand CloseCommand { get; private set; }
        public DelegateCommand BroadCastCommand { get; private set; }
        public DelegateCommand HelpCommand { get; private set; }
        /// <summary>
        /// Re-entry guard for the save command. A second press is ignored while the first is still
        /// inside the command body, including while the awaited package prompt is open.
        /// </summary>
        public bool _isActionPerformed { get; set; } = false;

        /// <summary>
        /// Builds the logger and wires every command. Loading the settings waits until
        /// OnDialogOpened.
        /// </summary>
        public MQTTServerSettingsViewModel(IEventAggregator ea, IDialogService dialogService, IShopsRepository repository)
        {
            _ea = ea;
            _dialogService = dialogService;
            _repository = repository;
            _realmManager = new RealmManager();
            ScreenList = new ObservableCollection<ScreenItem>();

            // Logs go under LocalApplicationData in an OBLAREX\Logs folder.
            string logPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX\\Logs";
            // Rolls to a new file each day and keeps 14 files. Each file is capped at 1 GiB
            // (1_073_741_824 bytes). shared: true lets other loggers append to the same file.
            _log = new Serilog.LoggerConfiguration()
                    .WriteTo.File(System.IO.Path.Combine(logPath, "log.txt"), Serilog.Events.LogEventLevel.Verbose, "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1_073_741_824, shared: true, rollingInterval: Serilog.RollingInterval.Day, retainedFileCountLimit: 14)
                    .CreateLogger();

            ToggleAllowOpenTableFromEMenuCommand = new DelegateCommand(OnToggleAllowOpenTableFromEMenu);
            ToggleAllowMoveOrderToOpenedTableCommand = new DelegateCommand(OnToggleAllowMoveOrderToOpenedTable);
            ToggleRequiredAtLeastOrderOneItemBeforeTableSelection = new DelegateCommand(OnToggleRequiredAtLeastOrderOneItemBeforeTableSelection);
            ToggleShowResetAlertStatusButton = new DelegateCommand(OnToggleShowResetAlertStatusButton);
            ToggleShowOrderStaffInPaperCommand = new DelegateCommand(OnToggleShowOrderStaffInPaper);
            ToggleShowActualTotalCountsInOrderReceiptCommand = new DelegateCommand(OnToggleShowActualTotalCountsInOrderReceipt);
            ToggleEnableCustomTableLayoutCommand = new DelegateCommand(OnToggleEnableCustomTableLayout);
            ToggleEnableClientOrderSoundCommand = new DelegateCommand(OnToggleEnableClientOrderSound);
            ToggleEnableQuickSaleToProductPricingZeroCommand = new DelegateCommand(OnToggleEnableQuickSaleToProductPricingZero);
            ToggleAllowChangeBuffetTimeLimit = new DelegateCommand(OnToggleAllowChangeBuffetTimeLimit);
            TogglePayBeforeSelectingTable = new DelegateCommand(OnTogglePayBeforeSelectingTable);

            ToggleEnableRestaurantCommand = new DelegateCommand(OnToggleEnableRestaurantMode);
            ToggleEnableMQTTCommand = new DelegateCommand(OnToggleEnableMQTTPrivate);
            ToggleEnableMQTTPOSPOSCommand = new DelegateCommand(OnToggleEnableMQTTPOSPOS);
            ToggleExceptAtStoreCommand = new DelegateCommand(OnToggleExceptAtStore);
            ToggleExceptTakeAwayCommand = new DelegateCommand(OnToggleExceptTakeAway);
            ToggleShowTableNameHistoryBillCommand = new DelegateCommand(OnToggleShowTableNameHistoryBill);
            ToggleEnableCashierCommand = new DelegateCommand(OnToggleEnableCashier);

            SettingNameRestaurantTableCommand = new DelegateCommand(OnSettingNameRestaurantTable);
            SaveSettingsCommand = new DelegateCommand(async () =>
            {
                if (_isActionPerformed) return;
                _isActionPerformed = true;
                try
                {
                    bool isParentMode = isEnableMQTTPrivate && isMQTTPrivateParentMode;
                    bool isParentOBLAREX = isEnableMQTTPOSPOS && isMQTTPOSPOSParentMode;
                    bool isEmptyMode = !isEnableMQTTPrivate || !isEnableMQTTPOSPOS;
                    // With restaurant mode and the OBLAREX broker on, any e_menu_enable value
                    // other than true blocks the save and shows the upgrade prompt.
                    if (isEnableRestaurant && isEnableMQTTPOSPOS && PackageBalance != null && PackageBalance.package_info.e_menu_enable != true)
                    {
                        await Utility.Instance.ShowLimitPackageDialogAsync(
                                "กรุณาอัพเกรดแพคเกจ เพื่อใช้งานความสามารถ E-Menu",
                                "อัพเกรดแพคเกจ",
                                MQTT_SERVER_SETTINGS_DIALOG_HOST, (bool result) =>
                                {
                                    // A positive answer opens the package page. Either way nothing
                                    // is saved, because of the return below.
                                    if (result)
                                    {
                                        Utility.OpenUrl("https://portal.example/core/package");
                                    }
                                    return;
                                });
                        return;
                    }

                    // OnCheckSaveSettings validates, may ask to delete held bills, and then calls
                    // SaveSettings. The else branch saves without those checks.
                    if (isParentMode || isParentOBLAREX || isEmptyMode)
                    {
                        OnCheckSaveSettings();
                    }
                    else
                    {
                        SaveSettings();
                    }
                }
                finally
                {
                    // Always reset, even when the checks above throw, so the button keeps working.
                    _isActionPerformed = false;
                }
            });
            CloseCommand = new DelegateCommand(OnClose);

            BroadCastCommand = new DelegateCommand(OnBroadCast);
            HelpCommand = new DelegateCommand(OnHelp);
        }

        /// <summary>
        /// These handlers only invert a flag. The value reaches storage only when SaveSettings
        /// runs.
        /// </summary>
        private void OnToggleShowResetAlertStatusButton()
        {
            isShowResetAlertStatusButton = !isShowResetAlertStatusButton;
        }

        private void OnToggleShowOrderStaffInPaper()
        {
            isShowOrderStaffInPaper = !isShowOrderStaffInPaper;
        }

        private void OnToggleShowActualTotalCountsInOrderReceipt()
        {
            isShowActualTotalCountsInOrderReceipt = !isShowActualTotalCountsInOrderReceipt;
        }

        private void OnToggleEnableCustomTableLayout()
        {
            isEnableCustomTableLayout = !isEnableCustomTableLayout;
        }

        private void OnToggleEnableClientOrderSound()
        {
            isEnableClientOrderSound = !isEnableClientOrderSound;
        }

        private void OnToggleEnableQuickSaleToProductPricingZero()
        {
            enableQuickSaleToProductPricingZero = !enableQuickSaleToProductPricingZero;
        }

        private void OnTogglePayBeforeSelectingTable()
        {
            isPayBeforeSelectingTable = !isPayBeforeSelectingTable;
        }

        private void OnToggleAllowChangeBuffetTimeLimit()
        {
            isAllowChangeBuffetTimeLimit = !isAllowChangeBuffetTimeLimit;
        }

        private void OnToggleAllowOpenTableFromEMenu()
        {
            isAllowOpenTableFromEMenu = !isAllowOpenTableFromEMenu;
        }

        private void OnToggleAllowMoveOrderToOpenedTable()
        {
            isAllowMoveOrderToOpenedTable = !isAllowMoveOrderToOpenedTable;
        }

        private void OnToggleRequiredAtLeastOrderOneItemBeforeTableSelection()
        {
            isRequiredAtLeastOrderOneItemBeforeTableSelection = !isRequiredAtLeastOrderOneItemBeforeTableSelection;
        }

        #region Toogle

        private void OnToggleEnableRestaurantMode()
        {
            // Turning restaurant mode off also drops the private broker. The OBLAREX broker is
            // cleared on every toggle, on or off.
            isEnableRestaurant = !isEnableRestaurant;
            if (isEnableRestaurant == false)
            {
                isEnableMQTTPrivate = false;
            }
            isEnableMQTTPOSPOS = false;
            // Sent under the view name "MQTTServerSettingsView" with this text as EventAction.
            SendTrackAnlytics("ToggleEnableRestaurant");
        }

        private void OnToggleEnableMQTTPrivate()
        {
            isEnableMQTTPrivate = !isEnableMQTTPrivate;
            if (isEnableMQTTPrivate)
            {
                // Enabling the private broker defaults this device to the child role, which also
                // clears the OBLAREX flags.
                isMQTTPrivateChildMode = true;
            }
            // The OBLAREX broker is cleared whether the private broker was just turned on or off.
            isEnableMQTTPOSPOS = false;
        }

        private void OnToggleEnableMQTTPOSPOS()
        {
            // Queue display and the OBLAREX broker are not allowed together, so enabling is
            // refused while the queue system is on. Disabling is never refused.
            var extraSettings = SolveNorettings.ExtraSettingsObj;
            if (extraSettings.isEnableQueueSystem && !isEnableMQTTPOSPOS)
            {
                Utility.Instance.ShowAlertDialogAsync("QueueDisplayNotSupportedInEMenu".Translate(), "", "", MQTT_SERVER_SETTINGS_DIALOG_HOST, () =>
                {
                    // The flag is false here. Setting it true runs the setter, which clears the
                    // private family, and setting it false leaves OBLAREX off. Two change
                    // notifications are raised in the process.
                    isEnableMQTTPOSPOS = true;
                    isEnableMQTTPOSPOS = false;
                });
            }
            else
            {
                isEnableMQTTPOSPOS = !isEnableMQTTPOSPOS;
                if (isEnableMQTTPOSPOS)
                {
                    // Enabling the OBLAREX broker defaults this device to the child role.
                    isMQTTPOSPOSChildMode = true;
                }
                // Every toggle of OBLAREX, on or off, turns the private broker off.
                isEnableMQTTPrivate = false;
            }
        }

        private void OnToggleExceptAtStore()
        {
            isExceptAtStore = !isExceptAtStore;
        }

        private void OnToggleExceptTakeAway()
        {
            isExceptTakeAway = !isExceptTakeAway;
            SendTrackAnlytics("ExceptTakeAway");
        }

        private void OnToggleShowTableNameHistoryBill()
        {
            isShowTableNameHistoryBill = !isShowTableNameHistoryBill;
            SendTrackAnlytics("ToggleShowTableNameHistoryBill");
        }

        private void OnToggleEnableCashier()
        {
            isEnableCashier = !isEnableCashier;
        }

        #endregion

        /// <summary>
        /// Appends the staff info to each entry. Logging errors are swallowed so they never
        /// interrupt a delete or a save.
        /// </summary>
        private void WriteLogInfomationFile(string content)
        {
            try
            {
                var _contentLog = content + "  |  Staff: " + Utility.Instance.StaffInfo + "\n";
                _log.Information(_contentLog);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stores a valid typed table count before opening the naming dialog, so that dialog works
        /// with the current count. A blank or non-numeric count skips storing, but the dialog still
        /// opens.
        /// </summary>
        private async void OnSettingNameRestaurantTable()
        {
            if (isEnableRestaurant && !string.IsNullOrWhiteSpace(AmountTable) && int.TryParse(AmountTable, out int amountTableInt))
            {
                SolveNorettings.AmountTable = amountTableInt;
                // Written to memory and to Utility.Instance first. Only this one field is updated
                // in SQLite, not the whole record.
                Utility.Instance.SolveNorettings = SolveNorettings;
                await SQLiteHelper.Instance.UpdateField("AmountTable", amountTableInt);
            }
            DialogParameters param = new DialogParameters();
            // Passed only for a OBLAREX parent using static QR codes. The && short-circuit means
            // EMenuQRCodeType is only dereferenced in that case.
            if (isEnableMQTTPOSPOS && isMQTTPOSPOSParentMode && EMenuQRCodeType.Equals("Static"))
                param.Add("EMenuQRCodeType", EMenuQRCodeType);
            param.Add("ShopSetting", ShopSetting);

            // An OK result publishes a name event with no payload. Cancel changes nothing further.
            _dialogService.ShowDialogSafe("SettingNameRestaurantTableView", param, (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    // Publish to All Clients
                    _ea.GetEvent<MQTTSettingsNameSentEvent>().Publish();
                }
            });
        }

        /// <summary>
        /// True in three cases: restaurant on with no broker, restaurant on as private parent, or
        /// restaurant on as OBLAREX parent. Example: restaurant on, OBLAREX on, child role gives
        /// false, so OnCheckSaveSettings skips the table and rate checks.
        /// </summary>
        private bool isEnable()
        {
            bool byOutChecked = isEnableRestaurant && !isEnableMQTTPrivate && !isEnableMQTTPOSPOS;
            bool byPrivateChecked = isEnableRestaurant && isEnableMQTTPrivate && isMQTTPrivateParentMode;
            bool byOBLAREXChecked = isEnableRestaurant && isEnableMQTTPOSPOS && isMQTTPOSPOSParentMode;
            return byOutChecked || byPrivateChecked || byOBLAREXChecked;
        }

        private async void OnCheckSaveSettings()
        {

            // Only "Restaurant" mode needs a table count, and it must be a whole number.
            if (isEnable() && ModeType.Equals("Restaurant") && !int.TryParse(AmountTable, out _))
            {
                ShowAlertDialog("", "PleaseSpecifyTableAmount".Translate());
                return;
            }

            else if (isEnable() && !string.IsNullOrWhiteSpace(ServiceChargeRate) && !double.TryParse(ServiceChargeRate, out double serviceChargeRateDouble))
            {
                ShowAlertDialog("", "PleaseSpecifyValidServiceRate".Translate());
                return;
            }

            // With restaurant mode on, held bills are deleted only under the conditions below.
            // Turning it off always asks and deletes.
            if (isEnableRestaurant)
            {
                bool isClearPauseSale = false;
                // Fetched once and reused inside the confirm callback for logging.
                var pauseSaleAll = await PauseSaleHelper.Instance.GetAll();
                if (pauseSaleAll.Count > 0)
                {
                    // Only the first held bill is inspected. A name_length of zero on it forces
                    // the confirm path.
                    isClearPauseSale = pauseSaleAll[0].name_length == 0;
                }

                // The entered count is compared only when a stored table count exists, and
                // AmountTable must then hold an integer or an alert is shown. Example: with 20
                // stored, entering 15 asks to clear held bills, while entering 25 saves directly.
                int amountTableValue = 0;
                if (SolveNorettings.AmountTable != 0 && !int.TryParse(AmountTable, out amountTableValue))
                {
                    ShowAlertDialog("", "PleaseSpecifyTableAmount".Translate());
                    return;
                }
                // The comparison is strict, so an unchanged count saves directly, for example 20
                // stored and 20 entered. With nothing stored, the parse above is skipped and the
                // confirm always shows.
                if ((SolveNorettings.AmountTable == 0 || amountTableValue < SolveNorettings.AmountTable) || isClearPauseSale == true)
                {
                    // Declining saves nothing and leaves the dialog open. Accepting logs and
                    // deletes every held bill, resets the layout, broadcasts, saves and notifies,
                    // in that order.
                    ShowConfirmDialog("ConfirmEnableTitle".Translate(), "ConfirmEnableRestaurantContent".Translate(), "DialogConfirmBtn".Translate(), async (bool result) =>
                    {
                        if (result)
                        {
                            //Delete All Data in pause sale
                            pauseSaleAll.ForEach(item =>
                            {
                                // Writing Data to Log
                                WriteLogInfomationFile("Delete All PauseSale => " + Utility.Instance.SerializeObject(item));
                            });
                            // Awaited so the deletion is done before PublishPauseSaleAll reads the
                            // held bills again.
                            await PauseSaleHelper.Instance.DeleteAll();

                            // Reset Rest Layout
                            SolveNorettings.restLayoutSetting = "";
                            // Reset before SaveSettings so that its SQLite update writes the
                            // cleared layout.
                            SolveNorettings.restTableLayoutMode = 0;


                            //---Publish Pause Sale All---
                            // Publish to All Clients
                            PublishPauseSaleAll();

                            // Execution Save Settings
                            SaveSettings();

                            //Publish to Tooltip Tablename
                            _ea.GetEvent<PauseSaleSentEvent>().Publish();
                        }
                    });
                }
                else
                {
                    // Count unchanged or larger and the first bill is named, so held bills are
                    // kept.
                    SaveSettings();
                }
            }
            else
            {
                // Unlike the enable branch, the held bills are read fresh inside the callback,
                // after the user confirms.
                ShowConfirmDialog("ConfirmDisableTitle".Translate(), "ConfirmDisableRestaurantContent".Translate(), "DialogConfirmBtn".Translate(), async (bool result) =>
                {
                    if (result)
                    {
                        //Delete All Data in pause sale
                        var pauseSaleAll = await PauseSaleHelper.Instance.GetAll();
                        pauseSaleAll.ForEach(item =>
                        {
                            // Writing Data to Log
                            WriteLogInfomationFile("Delete All PauseSale => " + Utility.Instance.SerializeObject(item));
                        });
                        await PauseSaleHelper.Instance.DeleteAll();

                        // Reset Rest Layout
                        SolveNorettings.restLayoutSetting = "";
                        SolveNorettings.restTableLayoutMode = 0;

                        //---Publish Pause Sale All---
                        // Publish to All Clients
                        PublishPauseSaleAll();
                        // Execution Save Settings
                        SaveSettings();

                        //Publish to Tooltip Tablename
                        _ea.GetEvent<PauseSaleSentEvent>().Publish();
                    }
                });
            }
        }

        /// <summary>
        /// Ends with the dialog closing as OK. Any failed check shows an alert or prompt and
        /// returns with nothing written.
        /// </summary>
        private async void SaveSettings()
        {
            //Validation
            if (isEnableMQTTPrivate && isMQTTPrivateChildMode && !Utility.Instance.ValidateIPv4(CurrentIPAddress))
            {
                ShowAlertDialog("InvalidFormatIpAddress".Translate(), "");
                return;
            }

            // Re-applies broker exclusivity before building the payload. If both enable flags are
            // on, the private broker wins and the OBLAREX flags are cleared.
            switch (isEnableMQTTPrivate)
            {
                case true:
                    isEnableMQTTPOSPOS = false;
                    isMQTTPOSPOSParentMode = false;
                    isMQTTPOSPOSChildMode = false;
                    break;
                default:
                    if (isEnableMQTTPOSPOS)
                    {
                        isEnableMQTTPrivate = false;
                        isMQTTPrivateParentMode = false;
                        isMQTTPrivateChildMode = false;
                    }
                    break;
            }

            // Parents and devices with no broker always save with the cashier enabled.
            if (isMQTTPrivateParentMode || isMQTTPOSPOSParentMode || (!isEnableMQTTPrivate && !isEnableMQTTPOSPOS))
            {
                isEnableCashier = true;
            }

            //Save Local Config
            SolveNorettings.NoteDefaultValue = NoteDefaultValue;
            //Save MQTT Config
            var body = new MqttPauseSale
            {
                isEnableRestaurant = isEnableRestaurant,
                DeviceName = DeviceName,
                ModeType = ModeType,
                NoteDefaultValue = NoteDefaultValue,
                EMenuQRCodeType = EMenuQRCodeType,
                isEnableMQTTPrivate = isEnableMQTTPrivate,
                isEnableMQTTPOSPOS = isEnableMQTTPOSPOS,
                isMQTTPOSPOSParentMode = isMQTTPOSPOSParentMode,
                isMQTTPOSPOSChildMode = isMQTTPOSPOSChildMode,
                isMQTTPrivateParentMode = isMQTTPrivateParentMode,
                isMQTTPrivateChildMode = isMQTTPrivateChildMode,
                isExceptAtStore = isExceptAtStore,
                isExceptTakeAway = isExceptTakeAway,
                isShowTableNameHistoryBill = isShowTableNameHistoryBill,
                isEnableCashier = isEnableCashier,
                HostMQTT = CurrentIPAddress.Trim(),
                BusinessType = BusinessType,
                BuffetWarningTimeEnd = BuffetWarningTimeEnd,
                DefaultBuffetTimeLimit = DefaultBuffetTimeLimit,
                DefaultCustomerAmountPerTable = DefaultCustomerAmountPerTable,
                isAllowOpenTableFromEMenu = isAllowOpenTableFromEMenu,
                isRequiredAtLeastOrderOneItemBeforeTableSelection = isRequiredAtLeastOrderOneItemBeforeTableSelection,
                allowDynamicBuffetTime = isAllowChangeBuffetTimeLimit,
                payBeforeTableSelection = isPayBeforeSelectingTable,
                isShowResetAlertStatusButton = isShowResetAlertStatusButton,
                isShowOrderStaffInPaper = isShowOrderStaffInPaper,
                isAllowMoveOrderToOpenedTable = isAllowMoveOrderToOpenedTable
            };

            // Only set when the text parses. A blank rate leaves the payload default.
            if (!string.IsNullOrWhiteSpace(ServiceChargeRate) && double.TryParse(ServiceChargeRate, out double serviceChargeRateDouble))
            {
                body.ServiceChargeRate = serviceChargeRateDouble;
            }

            // In other modes body.AmountTable keeps its default. A non-numeric value shows an alert.
            if (isEnableRestaurant && ModeType.Equals("Restaurant") && !string.IsNullOrWhiteSpace(AmountTable))
            {
                if (!int.TryParse(AmountTable, out int amountTableInt))
                {
                    ShowAlertDialog("", "PleaseSpecifyTableAmount".Translate());
                    return;
                }
                body.AmountTable = amountTableInt;
            }

            // Check Limit Data Restaurant
            if (isEnableRestaurant && PackageBalance != null)
            {
                // Blocked when the package lacks restaurant_mode, or when a private parent's table
                // count exceeds limit_restaurant_table. Example: with a limit of 10 and 12 tables,
                // a private parent is blocked, while an OBLAREX parent passes because only the
                // private parent is compared.
                if (PackageBalance.package_info.restaurant_mode != true ||
                    (isEnableMQTTPrivate && isMQTTPrivateParentMode && body.AmountTable > PackageBalance.package_info.limit_restaurant_table))
                {
                    await Utility.Instance.ShowLimitPackageDialogAsync(
                            "กรุณาอัพเกรดแพคเกจ เพื่อใช้งานความสามารถ โหมดออเดอร์",
                            "อัพเกรดแพคเกจ",
                            MQTT_SERVER_SETTINGS_DIALOG_HOST, (bool result) =>
                            {
                                if (result)
                                {
                                    Utility.OpenUrl("https://portal.example/core/package");
                                }
                                return;
                            });
                    // The broker flags and cashier value normalized above stay changed in the
                    // view, but nothing is written.
                    return;
                }
            }
            // Set true whenever a save gets this far, whether restaurant mode is on or off. It is
            // persisted by the Save call below.
            Properties.Settings.Default.isActiveRestaurantPackage = true;

            if (SelectedScreen != null && !SelectedScreen.IsDisableOption)
            {
                SolveNorettings.RestaurantDisplayScreenName = SelectedScreen.DeviceName;
            }
            else
            {
                SolveNorettings.RestaurantDisplayScreenName = "";
            }

            Properties.Settings.Default.Save();

            // The object is edited and then assigned back so that the ExtraSettingsObj setter
            // runs.
            var extraSettings = SolveNorettings.ExtraSettingsObj;
            extraSettings.isShowActualTotalCountsInOrderReceipt = isShowActualTotalCountsInOrderReceipt;
            extraSettings.isEnableCustomTableLayout = isEnableCustomTableLayout;
            extraSettings.enableQuickSaleToProductPricingZero = enableQuickSaleToProductPricingZero;
            extraSettings.isEnableClientOrderSound = isEnableClientOrderSound;
            SolveNorettings.ExtraSettingsObj = extraSettings;

            // disable custom table layout
            if (!isEnableCustomTableLayout)
            {
                SolveNorettings.restTableLayoutMode = 0;
                SolveNorettings.restLayoutSetting = "";
            }

            // Settings are persisted before any event is published, so subscribers reading storage
            // see the new values.
            await SQLiteHelper.Instance.Update(SolveNorettings);
            _ea.GetEvent<MQTTSettingsSentEvent>().Publish(body);
            _ea.GetEvent<MQTTSettingsBusinessTypeSentEvent>().Publish();
            WriteLogInfomationFile("Restaurant Settings => " + Utility.Instance.SerializeObject(body));
            // Reaching this line is the only way the dialog closes with OK.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }

        /// <summary>
        /// Only a parent device broadcasts the full held-bill list. A child publishes nothing.
        /// </summary>
        private async void PublishPauseSaleAll()
        {
            // && binds tighter than ||, so this reads as (private and parent) or (OBLAREX and
            // parent).
            if (isEnableMQTTPrivate && isMQTTPrivateParentMode || isEnableMQTTPOSPOS && isMQTTPOSPOSParentMode)
            {
                var pauseSaleAll = await PauseSaleHelper.Instance.GetAll();
                var ticket_id = Utility.Instance.GetTicketID();
                var item = new InfoResponseMQTTList<PauseSale>
                {
                    _id = "",
                    success = 1,
                    platform = "windows",
                    version = Utility.Instance.Version,
                    device_name = DeviceName,
                    data = pauseSaleAll,
                    dbname = Utility.Instance.SolveNorettings.DBName,
                    message = "",
                    ticket_id = ticket_id
                };
                _ea.GetEvent<MQTTOrderAllSentEvent>().Publish(item);
            }
        }

        private void OnBroadCast()
        {
            // Formatted with en-US so the text uses the Gregorian calendar and fixed digits
            // whatever the machine culture is.
            string date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", new CultureInfo("en-US"));
            _ea.GetEvent<MQTTSettingsSendBroadcastSentEvent>().Publish(date);
        }

        /// <summary>
        /// Cancel does not undo a table count that OnSettingNameRestaurantTable may already have
        /// written.
        /// </summary>
        private void OnClose() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));

        /// <summary>
        /// Opens the help video playlist.
        /// </summary>
        private void OnHelp()
        {
            Utility.OpenUrl("https://www.youtube.com/watch?v=wWIyblM1Ohw&list=PLLY3S2Fbhi2Dc844wSqlG98xsAWrECxqY");
        }

        #region MaterialMessage
        /// <summary>
        /// Callers pass their follow-up as the callback. It runs only after the dialog closes and
        /// only if no exception occurred. Async lambdas passed in run without being awaited.
        /// </summary>
        private async void ShowConfirmDialog(string title, string content, string confirmText, Action<bool> callback)
        {
            try
            {
                var view = new CustomConfirmDialogView
                {
                    DataContext = new CustomConfirmDialogViewModel
                    {
                        HeaderText = title,
                        ContentText = content,
                        YesTextButton = confirmText,
                        NoTextButton = "ยกเลิก",
                        isSwicthPositionBtn = true
                    }
                };

                // DialogHost.Show fails when its host already shows content, so any open dialog is
                // closed first.
                DialogHost.CloseDialogCommand.Execute(null, null);
                // Only a bool true counts as confirmation. Closing the dialog any other way
                // reports false.
                var result = await DialogHost.Show(view, MQTT_SERVER_SETTINGS_DIALOG_HOST);

                // หลัง dialog ปิดแล้ว ยืนยัน
                callback?.Invoke(result is bool b && b);
            }
            catch (Exception e) { }
        }
        
        /// <summary>
        /// Failures are swallowed. Callers return right after calling it, so nothing waits on the
        /// alert.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "", MQTT_SERVER_SETTINGS_DIALOG_HOST);
            }
            catch (Exception e) { }
        }
        #endregion


        #region Analytics
        /// <summary>
        /// Tags App Center events with this view's name and the given action.
        /// </summary>
        static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("MQTTServerSettingsView", new Dictionary<string, string> {
                { "EventAction", eventAction }
            });
        }
        /// <summary>
        /// Sent once per open, after the properties are filled.
        /// </summary>
        static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("MQTTServerSettingsView", new Dictionary<string, string> {
                { "EventAction", "Navigate" }
            });
        }
        #endregion

        #region Event Aggregator

        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        /// <summary>
        /// OnDialogOpened does not await it, so ShopSetting and PackageBalance are filled some time
        /// after the dialog opens. A failure only hides the spinner.
        /// </summary>
        private async void LoadData()
        {
            try
            {
                ShowLoading();

                ShopSetting = await _repository.LoadShopAsync(true, true);

                // Taken as a snapshot from Utility at load time.
                PackageBalance = Utility.Instance.PackageBalance;

                BusinessTypeList = new ObservableCollection<string>()
                {
                    "Restaurant",
                    "MassageClinic",
                    "ParkingSpot",
                    "Common"
                };
                // Keeps the spinner up for half a second after loading finishes.
                await Task.Delay(500);
                HideLoading();

            }
            catch (Exception ex)
            {
                HideLoading();
            }
        }

        public async void OnDialogOpened(IDialogParameters parameters)
        {
            // Writes to the global Serilog logger rather than to the file logger in _log.
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            try
            {
                Title = "DialogTitleOrderMode".Translate() + " v" + Utility.Instance.Version;
                SolveNorettings = Utility.Instance.SolveNorettings;
                // A blank stored host falls back to this machine's local address.
                CurrentIPAddress = string.IsNullOrWhiteSpace(SolveNorettings.HostMQTT) ? Utility.Instance.GetLocalIPAddress() : SolveNorettings.HostMQTT;
                isEnableRestaurant = SolveNorettings.isEnableRestaurant;
                DeviceName = SolveNorettings.DeviceName;
                // Set before the broker flags, rate and table count. If the stored mode is Common,
                // the setter's reset is overwritten by the stored values assigned below.
                ModeType = SolveNorettings.ModeType;

                NoteDefaultList = new ObservableCollection<NoteDefaultOption>()
                {
                    new NoteDefaultOption()
                    {
                       Id = 1,
                       Name = "AtStore".Translate()
                    },
                    new NoteDefaultOption()
                    {
                       Id = 2,
                       Name = "TakeHome".Translate()
                    },
                    new NoteDefaultOption()
                    {
                       Id = 4,
                       Name = "NoComment".Translate()
                    }
                };
                NoteDefaultValue = SolveNorettings.NoteDefaultValue > 0 ? SolveNorettings.NoteDefaultValue : 1;
                // If the stored type is Dynamic, this clears isAllowOpenTableFromEMenu, but the
                // stored value assigned later wins.
                EMenuQRCodeType = SolveNorettings.EMenuQRCodeType;

                isEnableMQTTPrivate = SolveNorettings.isEnableMQTTPrivate;
                // Loaded in this order, a stored true for OBLAREX clears the private family
                // through its setter.
                isEnableMQTTPOSPOS = SolveNorettings.isEnableMQTTPOSPOS;

                isMQTTPOSPOSParentMode = SolveNorettings.isMQTTPOSPOSParentMode;
                isMQTTPOSPOSChildMode = SolveNorettings.isMQTTPOSPOSChildMode;
                // A stored private parent role runs its setter, so CurrentIPAddress ends as the
                // local address instead of HostMQTT.
                isMQTTPrivateParentMode = SolveNorettings.isMQTTPrivateParentMode;
                isMQTTPrivateChildMode = SolveNorettings.isMQTTPrivateChildMode;

                isExceptAtStore = SolveNorettings.isExceptAtStore;
                isExceptTakeAway = SolveNorettings.isExceptTakeAway;
                isShowTableNameHistoryBill = SolveNorettings.isShowTableNameHistoryBill;
                // Assigned after the role setters, so the stored cashier value wins over their
                // forced true.
                isEnableCashier = SolveNorettings.isEnableCashier;

                BusinessType = SolveNorettings.BusinessType ?? "Restaurant";
                DefaultBuffetTimeLimit = SolveNorettings.DefaultBuffetTimeLimit;
                BuffetWarningTimeEnd = SolveNorettings.BuffetWarningTimeEnd > 0 ? SolveNorettings.BuffetWarningTimeEnd : 3;
                DefaultCustomerAmountPerTable = SolveNorettings.DefaultCustomerAmountPerTable;
                // ToString uses the current culture, matching the double.TryParse used when
                // saving. A rate of zero shows as blank.
                ServiceChargeRate = SolveNorettings.ServiceChargeRate > 0 ? SolveNorettings.ServiceChargeRate.ToString() : "";
                AmountTable = SolveNorettings.AmountTable > 0 ? SolveNorettings.AmountTable.ToString() : "";
                isAllowOpenTableFromEMenu = SolveNorettings.isAllowOpenTableFromEMenu;
                isAllowMoveOrderToOpenedTable = SolveNorettings.isAllowMoveOrderToOpenedTable;
                isRequiredAtLeastOrderOneItemBeforeTableSelection = SolveNorettings.isRequiredAtLeastOrderOneItemBeforeTableSelection;
                isAllowChangeBuffetTimeLimit = SolveNorettings.allowDynamicBuffetTime;
                isPayBeforeSelectingTable = SolveNorettings.payBeforeTableSelection;
                isShowResetAlertStatusButton = SolveNorettings.isShowResetAlertStatusButton;
                isShowOrderStaffInPaper = SolveNorettings.isShowOrderStaffInPaper;
                isShowActualTotalCountsInOrderReceipt = SolveNorettings.ExtraSettingsObj.isShowActualTotalCountsInOrderReceipt;
                isEnableCustomTableLayout = SolveNorettings.ExtraSettingsObj.isEnableCustomTableLayout;
                enableQuickSaleToProductPricingZero = SolveNorettings.ExtraSettingsObj.enableQuickSaleToProductPricingZero;
                isEnableClientOrderSound = SolveNorettings.ExtraSettingsObj.isEnableClientOrderSound;

                // The placeholder goes first so FirstOrDefault picks it as the fallback.
                var screenList = new List<ScreenItem>();

                // Add custom disabled option first
                screenList.Add(new ScreenItem
                {
                    DeviceName = "Disable".Translate(),
                    IsDisableOption = true
                });

                // Add all available screens
                var screens = System.Windows.Forms.Screen.AllScreens.ToList();
                // One entry per monitor, keyed by its device name.
                foreach (var screen in screens)
                {
                    screenList.Add(new ScreenItem
                    {
                        DeviceName = screen.DeviceName,
                        Screen = screen,
                        IsDisableOption = false
                    });
                }

                ScreenList = new ObservableCollection<ScreenItem>(screenList);

                // Set selected screen based on saved setting
                if (string.IsNullOrWhiteSpace(SolveNorettings.RestaurantDisplayScreenName))
                {
                    // Default to first item (disable option)
                    SelectedScreen = ScreenList.FirstOrDefault();
                }
                else
                {
                    // Find matching screen by device name
                    SelectedScreen = ScreenList.Where(item => !item.IsDisableOption &&
                        item.DeviceName.Equals(SolveNorettings.RestaurantDisplayScreenName)).FirstOrDefault();

                    // If not found, default to first item
                    if (SelectedScreen == null)
                    {
                        // A stored monitor that is no longer among the current screens falls back
                        // to the placeholder, which saves an empty name.
                        SelectedScreen = ScreenList.FirstOrDefault();
                    }
                }

                // Started without waiting, so the dialog is usable while the shop and package data
                // load.
                LoadData();
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                // Properties set before the failure keep their values. The exception message is
                // shown after a short wait.
                await Task.Delay(300);
                ShowAlertDialog(
                        "DialogConfirmErrorCommonTitle".Translate(),
                        ex.Message
                );
            }
        }
        #endregion
    }
}
