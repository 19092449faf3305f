/*
 * Lets the user configure the digital scale and saves the result. The constructor builds the
 * option lists, and OnDialogOpened copies the current SolveNorettings from Utility.Instance into
 * bindable properties and picks matching list entries. Most setters then write each edit straight
 * back to SolveNorettings. OnSaveSettings masks the flags, fills or validates the model-specific
 * fields, assigns the object back to Utility.Instance, writes a field dictionary through
 * SQLiteHelper, publishes DigitalScaleSettingsSentEvent and closes with OK. Cancel just closes.
 * The toggle commands flip the bound flags, and the image-classifier command pauses and resumes
 * the AI camera suggestion around its own dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AppCenter.Analytics;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using RJCP.IO.Ports;
using Serilog;
using System.Threading.Tasks;
using DialogResult = Prism.Services.Dialogs.DialogResult;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Settings dialog for the digital scale. Most property setters write straight through to
    /// SolveNorettings, so that object changes while the user edits. It is persisted only when
    /// OnSaveSettings reaches UpdateFields.
    /// </summary>
    public class DigitalScaleSettingsViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host name passed to every alert and package-limit dialog shown from this view model.
        /// </summary>
        private const string DIGITAL_SCALE_SETTINGS_DIALOG_HOST = "DigitalScaleSettingsDialogHost";

        private readonly IEventAggregator _ea;
        private readonly IDialogService _dialogService;
        private readonly IRegionManager _regionManager;

        /// <summary>
        /// Default title, replaced in OnDialogOpened by the translated title plus the version, or
        /// by a "Title" dialog parameter when one is given.
        /// </summary>
        private string _title = $"ตั้งค่าเครื่องชั่ง";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private bool _isEnableDigitalScale;
        public bool isEnableDigitalScale
        {
            get { return _isEnableDigitalScale; }
            set { 
                SetProperty(ref _isEnableDigitalScale, value);
                // SolveNorettings must already be assigned when this runs. OnDialogOpened assigns
                // it (738) before any write-through setter (742 onward).
                SolveNorettings.isEnableDigitalScale = value; 
            }
        }

        private bool _isEnableTruckMode;
        /// <summary>
        /// Stored here as the user set it. OnSaveSettings clears it on SolveNorettings whenever the
        /// scale itself is disabled.
        /// </summary>
        public bool isEnableTruckMode
        {
            get { return _isEnableTruckMode; }
            set { 
                SetProperty(ref _isEnableTruckMode, value); 
                SolveNorettings.isEnableTruckMode = value; 
            }
        }

        private bool _isAddProductToOrderAuto;
        public bool isAddProductToOrderAuto
        {
            get { return _isAddProductToOrderAuto; }
            set
            {
                SetProperty(ref _isAddProductToOrderAuto, value);
                // This is the only write-through setter with a null guard. The others throw if
                // SolveNorettings is still null.
                if (SolveNorettings != null)
                {
                    SolveNorettings.isAddProductToOrderAuto = value;
                }
            }
        }
        private bool _isEnableAutoCloseDigitalScale;
        /// <summary>
        /// Unlike its neighbours, this setter has no write-through. The value reaches
        /// SolveNorettings only in OnSaveSettings, through ExtraSettingsObj, and only when the
        /// scale is enabled and the mode is "DigitalScale".
        /// </summary>
        public bool isEnableAutoCloseDigitalScale
        {
            get { return _isEnableAutoCloseDigitalScale; }
            set
            {
                SetProperty(ref _isEnableAutoCloseDigitalScale, value);
            }
        }

        private string _DigitalScaleModeType;
        /// <summary>
        /// The mode string decides whether OnSaveSettings runs the model-specific block. That block
        /// runs only for "DigitalScale". Reset sets this value, and through the setter
        /// SolveNorettings gets it at once.
        /// </summary>
        public string DigitalScaleModeType
        {
            get { return _DigitalScaleModeType; }
            set { 
                    SetProperty(ref _DigitalScaleModeType, value);
                    SolveNorettings.DigitalScaleModeType = value;
            }
        }

        private string _dataSizeDigitalScale;
        /// <summary>
        /// Each size setter turns the text into an int on SolveNorettings. For example, "12" gives
        /// 12, while "" or "   " gives 0. Text that isn't an integer makes int.Parse throw inside
        /// the setter, after the bound field has already changed.
        /// </summary>
        public string DataSizeDigitalScale
        {
            get { return _dataSizeDigitalScale; }
            set { 
                SetProperty(ref _dataSizeDigitalScale, value);
                SolveNorettings.DataSizeDigitalScale = string.IsNullOrWhiteSpace(value) ? 0 : int.Parse(value);
            }
        }

        private string _headSizeDigitalScale;
        public string HeadSizeDigitalScale
        {
            get { return _headSizeDigitalScale; }
            set { 
                SetProperty(ref _headSizeDigitalScale, value);
                SolveNorettings.HeadSizeDigitalScale = string.IsNullOrWhiteSpace(value) ? 0 : int.Parse(value);
            }
        }

        private string _weightSizeDigitalScale;
        public string WeightSizeDigitalScale
        {
            get { return _weightSizeDigitalScale; }
            set { 
                SetProperty(ref _weightSizeDigitalScale, value);
                SolveNorettings.WeightSizeDigitalScale = string.IsNullOrWhiteSpace(value) ? 0 : int.Parse(value);
            }
        }

        private string _unitSizeDigitalScale;
        public string UnitSizeDigitalScale
        {
            get { return _unitSizeDigitalScale; }
            set { 
                SetProperty(ref _unitSizeDigitalScale, value);
                SolveNorettings.UnitSizeDigitalScale = string.IsNullOrWhiteSpace(value) ? 0 : int.Parse(value);
            }
        }

        private string _tareSizeDigitalScale;
        public string TareSizeDigitalScale
        {
            get { return _tareSizeDigitalScale; }
            set { 
                SetProperty(ref _tareSizeDigitalScale, value);
                SolveNorettings.TareSizeDigitalScale = string.IsNullOrWhiteSpace(value) ? 0 : int.Parse(value);
            }
        }

        private bool _isLittleEndianDigitalScale;
        public bool isLittleEndianDigitalScale
        {
            get { return _isLittleEndianDigitalScale; }
            set { 
                SetProperty(ref _isLittleEndianDigitalScale, value);
                SolveNorettings.isLittleEndianDigitalScale = value;
            }
        }

        private string _verifyTextDigitalScale;
        /// <summary>
        /// Written through as typed. Only the Custom branch of OnSaveSettings checks it, and then
        /// only when the verify option is "Text".
        /// </summary>
        public string VerifyTextDigitalScale
        {
            get { return _verifyTextDigitalScale; }
            set { 
                SetProperty(ref _verifyTextDigitalScale, value);
                SolveNorettings.VerifyTextDigitalScale = value;
            }
        }

        private bool _isEnableZeroAndTare;
        /// <summary>
        /// In OnSaveSettings the Custom branch keeps this flag, preset models take the preset's
        /// value, and any other model forces it off.
        /// </summary>
        public bool isEnableZeroAndTare
        {
            get { return _isEnableZeroAndTare; }
            set { 
                SetProperty(ref _isEnableZeroAndTare, value);
                SolveNorettings.isEnableZeroAndTare = value;
            }
        }

        private string _zeroCustomCommandDigitalScale;
        /// <summary>
        /// Neither custom command writes through. OnSaveSettings copies them to SolveNorettings
        /// only in the Custom branch, after removing spaces.
        /// </summary>
        public string ZeroCustomCommandDigitalScale
        {
            get { return _zeroCustomCommandDigitalScale; }
            set { 
                SetProperty(ref _zeroCustomCommandDigitalScale, value);
            }
        }

        private string _tareCustomCommandDigitalScale;
        public string TareCustomCommandDigitalScale
        {
            get { return _tareCustomCommandDigitalScale; }
            set { 
                SetProperty(ref _tareCustomCommandDigitalScale, value);
            }
        }

        private List<StringData> _digitalScaleList;
        /// <summary>
        /// Option lists for the combo boxes, filled once in the constructor. DigitalScaleList and
        /// COMPortList start with a "-1" placeholder, and the other three lists have none.
        /// </summary>
        public List<StringData> DigitalScaleList
        {
            get { return _digitalScaleList; }
            set { SetProperty(ref _digitalScaleList, value); }
        }

        private List<StringData> _COMPortList;
        public List<StringData> COMPortList
        {
            get { return _COMPortList; }
            set { SetProperty(ref _COMPortList, value); }
        }

        private List<StringData> _unitTypeDigitalScaleList;
        public List<StringData> UnitTypeDigitalScaleList
        {
            get { return _unitTypeDigitalScaleList; }
            set { SetProperty(ref _unitTypeDigitalScaleList, value); }
        }

        private List<StringData> _baudRateDigitalScaleList;
        public List<StringData> BaudRateDigitalScaleList
        {
            get { return _baudRateDigitalScaleList; }
            set { SetProperty(ref _baudRateDigitalScaleList, value); }
        }

        private List<StringData> _verifyDigitalScaleList;
        public List<StringData> VerifyDigitalScaleList
        {
            get { return _verifyDigitalScaleList; }
            set { SetProperty(ref _verifyDigitalScaleList, value); }
        }

        private StringData _selectedDigitalScale;
        /// <summary>
        /// Choosing a model also chooses a baud rate. Tiger TPRS-01A selects the second baud entry,
        /// and every other model, the placeholder included, selects the first.
        /// </summary>
        public StringData SelectedDigitalScale
        {
            get { return _selectedDigitalScale; }
            set {
                SetProperty(ref _selectedDigitalScale, value);
                var digitalScale = value;
                // This needs a non-null value and a BaudRateDigitalScaleList with at least two
                // entries. The list is built in the constructor, so it exists before any selection
                // is made.
                if (digitalScale.value.Equals("Tiger TPRS-01A"))
                {
                    SelectedBaudRateDigitalScale = BaudRateDigitalScaleList[1];
                }
                else
                {
                    SelectedBaudRateDigitalScale = BaudRateDigitalScaleList[0];
                }
            }
        }

        private StringData _selectedCOMPortDigitalScale;
        public StringData SelectedCOMPortDigitalScale
        {
            get { return _selectedCOMPortDigitalScale; }
            set { SetProperty(ref _selectedCOMPortDigitalScale, value); }
        }

        private StringData _selectedBaudRateDigitalScale;
        public StringData SelectedBaudRateDigitalScale
        {
            get { return _selectedBaudRateDigitalScale; }
            set { SetProperty(ref _selectedBaudRateDigitalScale, value); }
        }

        private StringData _selectedVerifyDigitalScale;
        /// <summary>
        /// When its value is "Text", the Custom branch of OnSaveSettings also validates
        /// VerifyTextDigitalScale.
        /// </summary>
        public StringData SelectedVerifyDigitalScale
        {
            get { return _selectedVerifyDigitalScale; }
            set { SetProperty(ref _selectedVerifyDigitalScale, value); }
        }

        private StringData _selectedOriginUnitTypeDigitalScale;
        public StringData SelectedOriginUnitTypeDigitalScale
        {
            get { return _selectedOriginUnitTypeDigitalScale; }
            set { SetProperty(ref _selectedOriginUnitTypeDigitalScale, value); }
        }

        private StringData _selectedPOSUnitTypeDigitalScale;
        public StringData SelectedPOSUnitTypeDigitalScale
        {
            get { return _selectedPOSUnitTypeDigitalScale; }
            set { SetProperty(ref _selectedPOSUnitTypeDigitalScale, value); }
        }

        private UserPackageBalancesData _packageBalance;
        /// <summary>
        /// Read from Utility.Instance on open. Only the auto-add toggle consults it, and a null
        /// value lets that toggle turn on.
        /// </summary>
        public UserPackageBalancesData PackageBalance
        {
            get { return _packageBalance; }
            set { SetProperty(ref _packageBalance, value); }
        }

        private SolveNorettings _solveNorettings;
        /// <summary>
        /// Shared settings object that most setters write into. It has to be a class, since its
        /// properties are assigned through this property, so edits land on the object that
        /// OnDialogOpened fetched from Utility.Instance.
        /// </summary>
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        private Shop _shopSetting;
        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }

        public DelegateCommand ToggleEnableDigitalScaleCommand { get; private set; }
        public DelegateCommand ToggleEnableTruckModeCommand { get; private set; }
        public DelegateCommand OpenImageClassifierSettingsCommand { get; private set; }
        private DelegateCommand _toggleEnableAutoCloseDigitalScaleCommand;
        public DelegateCommand ToggleEnableAutoCloseDigitalScaleCommand => _toggleEnableAutoCloseDigitalScaleCommand ?? (_toggleEnableAutoCloseDigitalScaleCommand = new DelegateCommand(OnToggleEnableAutoCloseDigitalScale));
        private DelegateCommand _toggleAddProductToOrderAutoCommand;
        public DelegateCommand ToggleAddProductToOrderAutoCommand => _toggleAddProductToOrderAutoCommand ?? (_toggleAddProductToOrderAutoCommand = new DelegateCommand(OnToggleAddProductToOrderAuto));
        private DelegateCommand _toggleEnableZeroAndTareCommand;
        public DelegateCommand ToggleEnableZeroAndTareCommand => _toggleEnableZeroAndTareCommand ?? (_toggleEnableZeroAndTareCommand = new DelegateCommand(OnToggleEnableZeroAndTareCommand));
        public DelegateCommand ResetSettingsCommand { get; private set; }
        public DelegateCommand SaveSettingsCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }
        /// <summary>
        /// Toast notifier anchored 10 by 10 from the bottom-left of the main window. Each toast
        /// lives 3 seconds and at most 5 show at once. The field initializer runs during
        /// construction, so Application.Current must already exist.
        /// </summary>
        private SafeNotifier notifier = new SafeNotifier(cfg =>
        {
            cfg.PositionProvider = new SafeWindowPositionProvider(
                System.Windows.Application.Current.MainWindow,
                ToastNotifications.Position.Corner.BottomLeft,
                10, 10);

            cfg.LifetimeSupervisor = new ToastNotifications.Lifetime.TimeAndCountBasedLifetimeSupervisor(
                TimeSpan.FromSeconds(3), ToastNotifications.Lifetime.MaximumNotificationCount.FromCount(5));

            cfg.Dispatcher = System.Windows.Application.Current.Dispatcher;
        });

        private IShopsRepository _repository;
        private RealmManager _realmManager;
        /// <summary>
        /// Runs before OnDialogOpened. It stores the services, switches off the inactivity policy
        /// and builds every option list, so later code can index those lists.
        /// </summary>
        public DigitalScaleSettingsViewModel(IEventAggregator ea, IRegionManager regionManager, IDialogService dialogService, IShopsRepository repository)
        {
            _ea = ea;
            _regionManager = regionManager;
            _dialogService = dialogService;
            _repository = repository;

            // Stays switched off until OnDialogClosed sets the flag back to false.
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = true;

            _realmManager = new RealmManager();

            ToggleEnableDigitalScaleCommand = new DelegateCommand(OnToggleEnableDigitalScale);
            ToggleEnableTruckModeCommand = new DelegateCommand(OnToggleEnableTruckMode);
            OpenImageClassifierSettingsCommand = new DelegateCommand(OnOpenImageClassifierSettings);
            ResetSettingsCommand = new DelegateCommand(OnResetSettings);
            SaveSettingsCommand = new DelegateCommand(OnSaveSettings);
            CancelCommand = new DelegateCommand(OnCancel);

            // The later [0] lookups in OnResetSettings and OnDialogOpened rely on these lists, so
            // they are built here rather than on open.
            InitialCOMPortData();
            InitialDigitalScaleData();
            InitialUnitTypeDigitalScaleData();
            InitialBaudRateDigitalScaleData();
            InitialVerifyDigitalScaleData();
        }

        /// <summary>
        /// Lists the serial ports visible to RJCP's SerialPortStream. Each port name serves as both
        /// the display name and the value.
        /// </summary>
        private void InitialCOMPortData()
        {
            var COMPortNameList = SerialPortStream.GetPortNames().ToList();
            this.COMPortList = COMPortNameList.Aggregate(new List<StringData>(), (pre, current) =>
            {
                pre.Add(new StringData()
                {
                    name = current,
                    value = current
                });

                return pre;
            });

            // With no ports present, the list holds only this "-1" entry. OnDialogOpened then
            // selects it.
            COMPortList.Insert(0, new StringData() { name = "เลือก COM Port", value = "-1" });
        }

        private void InitialDigitalScaleData()
        {
            var digitalScaleList = Utility.Instance.GetDigitalScaleList();
            // The placeholder is inserted into the list returned by Utility before copying, so
            // index 0 here is always "-1".
            digitalScaleList.Insert(0, new StringData() { name = "เลือกรุ่นเครื่องชั่ง", value = "-1" });
            DigitalScaleList = new List<StringData>(digitalScaleList);
        }

        private void InitialUnitTypeDigitalScaleData()
        {
            // No placeholder is added, so index 0 is the first real unit type, which Reset and the
            // lookup fallbacks use.
            var unitTypeList = Utility.Instance.GetUnitTypeDigitalScaleList();
            UnitTypeDigitalScaleList = new List<StringData>(unitTypeList);
        }

        private void InitialBaudRateDigitalScaleData()
        {
            // Also has no placeholder. The SelectedDigitalScale setter picks index 0 or 1 from
            // this list.
            var baudRateList = Utility.Instance.GetBaudRateDigitalScaleList();
            BaudRateDigitalScaleList = new List<StringData>(baudRateList);
        }

        private void InitialVerifyDigitalScaleData()
        {
            var verifyList = Utility.Instance.GetVerifyDigitalScaleList();
            VerifyDigitalScaleList = new List<StringData>(verifyList);
        }

        private void OnToggleEnableDigitalScale()
        {
            isEnableDigitalScale = !isEnableDigitalScale;
        }

        private void OnToggleEnableTruckMode()
        {
            isEnableTruckMode = !isEnableTruckMode;
        }

        /// <summary>
        /// Pauses the AI camera suggestion while the image classifier settings dialog is open.
        /// </summary>
        private void OnOpenImageClassifierSettings()
        {
            _ea.GetEvent<AICameraSuggestionCloseRequestEvent>().Publish();
            var dialogParams = new DialogParameters();
            
            // Called by the dialog service when that dialog closes, whatever its result, so the
            // resume event always follows the close event.
            void cb(IDialogResult r)
            {
                _ea.GetEvent<AICameraSuggestionResumeRequestEvent>().Publish();
            }

            _dialogService.ShowDialog("ImageClassifierSettingsView", dialogParams, cb);
        }

        /// <summary>
        /// Only turning the option on is gated. Turning it off always goes through.
        /// </summary>
        private async void OnToggleAddProductToOrderAuto()
        {
            var newState = !isAddProductToOrderAuto;
            // The upgrade dialog appears only when a package is loaded and its package_info says
            // the auto-add feature is off. The flag then stays false, and a positive answer opens
            // the package page.
            if(newState && PackageBalance != null && !PackageBalance.package_info.digital_scale_auto_add_product_to_cart_enable) { 
                await Utility.Instance.ShowLimitPackageDialogAsync("กรุณาอัพเกรดแพคเกจ เพื่อใช้งานความสามารถ เพิ่มสินค้าลงตระกร้าอัตโนมัติ", "อัพเกรดแพคเกจ", DIGITAL_SCALE_SETTINGS_DIALOG_HOST, result =>
                {
                    if (result)
                    {
                        Utility.OpenUrl("https://go.shop-vendor.example/core/package");
                    }
                });
                return;
            }
            isAddProductToOrderAuto = newState;
        }
        
        private void OnToggleEnableAutoCloseDigitalScale()
        {
            isEnableAutoCloseDigitalScale = !isEnableAutoCloseDigitalScale;
        }

        private void OnToggleEnableZeroAndTareCommand()
        {
            isEnableZeroAndTare = !isEnableZeroAndTare;
        }

        /// <summary>
        /// Restores defaults on the UI and, through the write-through setters, on SolveNorettings.
        /// Nothing is persisted until Save.
        /// </summary>
        private void OnResetSettings()
        {
            DigitalScaleModeType = "DigitalScale";

            // Selecting the "-1" placeholder model also sets the baud rate through its setter. The
            // next assignment sets the first baud entry again.
            SelectedDigitalScale = DigitalScaleList[0];
            SelectedCOMPortDigitalScale = COMPortList[0];
            SelectedBaudRateDigitalScale = BaudRateDigitalScaleList[0];
            SelectedOriginUnitTypeDigitalScale = UnitTypeDigitalScaleList[0];
            SelectedPOSUnitTypeDigitalScale = UnitTypeDigitalScaleList[0];
            SelectedVerifyDigitalScale = VerifyDigitalScaleList[0];
            // Through the write-through setters, blank sizes become 0 on SolveNorettings straight
            // away.
            DataSizeDigitalScale = "";
            HeadSizeDigitalScale = "";
            WeightSizeDigitalScale = "";
            UnitSizeDigitalScale = "";
            TareSizeDigitalScale = "";
            isLittleEndianDigitalScale = false;
            VerifyTextDigitalScale = "";
            // The isEnableDigitalScale and isEnableTruckMode flags are left as they are by Reset.
            isAddProductToOrderAuto = false;
            isEnableAutoCloseDigitalScale = false;
            isEnableZeroAndTare = false;
            ZeroCustomCommandDigitalScale = "";
            TareCustomCommandDigitalScale = "";
        }

        /// <summary>
        /// Re-entry guard for the async save. A second Save click that arrives while UpdateFields
        /// is being awaited returns at once.
        /// </summary>
        public bool _isActionPerformed { get; set; } = false;
        private async void OnSaveSettings()
        {
            if(_isActionPerformed) return;
            // Every path out of the try, validation returns included, passes through the finally,
            // which clears this flag again.
            _isActionPerformed = true;
            
            try
            {
                SolveNorettings.isEnableDigitalScale = isEnableDigitalScale;
                // Dependent features are stored as off while the scale is disabled, whatever the
                // toggles show. For example, scale off with truck mode on saves truck mode as
                // false.
                SolveNorettings.isEnableTruckMode = isEnableDigitalScale && isEnableTruckMode;
                SolveNorettings.isAddProductToOrderAuto = isEnableDigitalScale && isAddProductToOrderAuto;
                // ExtraSettingsObj is read, changed and assigned back, so the object's setter
                // runs. The dictionary below persists SolveNorettings.extraSettings.
                var extraSettings = SolveNorettings.ExtraSettingsObj;
                extraSettings.isEnableAutoCloseDigitalScale = isEnableDigitalScale && "DigitalScale".Equals(DigitalScaleModeType)  && isEnableAutoCloseDigitalScale;
                SolveNorettings.ExtraSettingsObj = extraSettings;

                // In any other mode this block is skipped. The sizes and flags already written
                // through by the setters are then persisted as they stand.
                if (isEnableDigitalScale && DigitalScaleModeType.Equals("DigitalScale"))
                {
                    // Each validation return leaves earlier assignments on SolveNorettings in
                    // memory. It skips persisting, the event and closing.
                    if (SelectedDigitalScale.value.Equals("-1"))
                    {
                        ShowAlertDialog("", "กรุณาระบุ รุ่นเครื่องชั่ง");
                        return;
                    }

                    SolveNorettings.DigitalScaleModel = SelectedDigitalScale.value;
                    SolveNorettings.PortCOMDigitalScale = SelectedCOMPortDigitalScale.value;
                    // Throws on a null selection or a non-numeric value. The catch below shows the
                    // exception message, and the dialog stays open.
                    SolveNorettings.BaudRateDigitalScale = int.Parse(SelectedBaudRateDigitalScale.value);

                    if (SelectedDigitalScale.value.Equals("Tiger TPRS-01A"))
                    {
                        var isCustomerDisplayEnabled = SolveNorettings.isEnableCustomerDisplay;
                        var customerDisplayType = SolveNorettings.CustomerDisplayType;
                        var isEnableLCD = isCustomerDisplayEnabled && customerDisplayType != null && customerDisplayType.Equals(((int)Model.Enum.CustomerDisplay.LCD).ToString("D"));
                        
                        // Tiger TPRS-01A requires the customer display to be enabled. Otherwise
                        // the scale is switched off, both here and on SolveNorettings through the
                        // setter, but nothing is persisted.
                        if(!isCustomerDisplayEnabled)
                        {
                            ShowAlertDialog("", "กรุณาเปิดใช้งานตั้งค่าหน้าจอลูกค้า ก่อนใช้งานเครื่องชั่งรุ่น Tiger TPRS-01A");
                            isEnableDigitalScale = false;
                            return;
                        }

                        // The preset models ignore the size, verify and unit fields on screen.
                        // Each preset replaces them, and the baud rate chosen above, with its own
                        // values.
                        var solveNorettings = Utility.Instance.GetTigerTPLS01PSettings();
                        SolveNorettings.BaudRateDigitalScale = solveNorettings.BaudRateDigitalScale;
                        SolveNorettings.DataSizeDigitalScale = solveNorettings.DataSizeDigitalScale;
                        SolveNorettings.HeadSizeDigitalScale = solveNorettings.HeadSizeDigitalScale;
                        SolveNorettings.WeightSizeDigitalScale = solveNorettings.WeightSizeDigitalScale;
                        SolveNorettings.UnitSizeDigitalScale = solveNorettings.UnitSizeDigitalScale;
                        SolveNorettings.TareSizeDigitalScale = solveNorettings.TareSizeDigitalScale;
                        SolveNorettings.VerifyDigitalScale = solveNorettings.VerifyDigitalScale;
                        SolveNorettings.VerifyTextDigitalScale = solveNorettings.VerifyTextDigitalScale;
                        SolveNorettings.isLittleEndianDigitalScale = solveNorettings.isLittleEndianDigitalScale;
                        SolveNorettings.OriginUnitTypeDigitalScale = solveNorettings.OriginUnitTypeDigitalScale;
                        SolveNorettings.POSUnitTypeDigitalScale = solveNorettings.POSUnitTypeDigitalScale;
                        SolveNorettings.isEnableZeroAndTare = solveNorettings.isEnableZeroAndTare;
                        SolveNorettings.ZeroCustomCommandDigitalScale = solveNorettings.ZeroCustomCommandDigitalScale;
                        SolveNorettings.TareCustomCommandDigitalScale = solveNorettings.TareCustomCommandDigitalScale;
                    }

                    else if (SelectedDigitalScale.value.Equals("Sunford"))
                    {
                        // Same field-by-field copy as above, from the Sunford preset.
                        var solveNorettings = Utility.Instance.GetSunfordSettings();
                        SolveNorettings.BaudRateDigitalScale = solveNorettings.BaudRateDigitalScale;
                        SolveNorettings.DataSizeDigitalScale = solveNorettings.DataSizeDigitalScale;
                        SolveNorettings.HeadSizeDigitalScale = solveNorettings.HeadSizeDigitalScale;
                        SolveNorettings.WeightSizeDigitalScale = solveNorettings.WeightSizeDigitalScale;
                        SolveNorettings.UnitSizeDigitalScale = solveNorettings.UnitSizeDigitalScale;
                        SolveNorettings.TareSizeDigitalScale = solveNorettings.TareSizeDigitalScale;
                        SolveNorettings.VerifyDigitalScale = solveNorettings.VerifyDigitalScale;
                        SolveNorettings.VerifyTextDigitalScale = solveNorettings.VerifyTextDigitalScale;
                        SolveNorettings.isLittleEndianDigitalScale = solveNorettings.isLittleEndianDigitalScale;
                        SolveNorettings.OriginUnitTypeDigitalScale = solveNorettings.OriginUnitTypeDigitalScale;
                        SolveNorettings.POSUnitTypeDigitalScale = solveNorettings.POSUnitTypeDigitalScale;
                        SolveNorettings.isEnableZeroAndTare = solveNorettings.isEnableZeroAndTare;
                        SolveNorettings.ZeroCustomCommandDigitalScale = solveNorettings.ZeroCustomCommandDigitalScale;
                        SolveNorettings.TareCustomCommandDigitalScale = solveNorettings.TareCustomCommandDigitalScale;
                    }

                    else if (SelectedDigitalScale.value.Equals("SunfordScientific"))
                    {
                        // Same field-by-field copy, from the SunfordScientific preset.
                        var solveNorettings = Utility.Instance.GetSunfordScientificSettings();
                        SolveNorettings.BaudRateDigitalScale = solveNorettings.BaudRateDigitalScale;
                        SolveNorettings.DataSizeDigitalScale = solveNorettings.DataSizeDigitalScale;
                        SolveNorettings.HeadSizeDigitalScale = solveNorettings.HeadSizeDigitalScale;
                        SolveNorettings.WeightSizeDigitalScale = solveNorettings.WeightSizeDigitalScale;
                        SolveNorettings.UnitSizeDigitalScale = solveNorettings.UnitSizeDigitalScale;
                        SolveNorettings.TareSizeDigitalScale = solveNorettings.TareSizeDigitalScale;
                        SolveNorettings.VerifyDigitalScale = solveNorettings.VerifyDigitalScale;
                        SolveNorettings.VerifyTextDigitalScale = solveNorettings.VerifyTextDigitalScale;
                        SolveNorettings.isLittleEndianDigitalScale = solveNorettings.isLittleEndianDigitalScale;
                        SolveNorettings.OriginUnitTypeDigitalScale = solveNorettings.OriginUnitTypeDigitalScale;
                        SolveNorettings.POSUnitTypeDigitalScale = solveNorettings.POSUnitTypeDigitalScale;
                        SolveNorettings.isEnableZeroAndTare = solveNorettings.isEnableZeroAndTare;
                        SolveNorettings.ZeroCustomCommandDigitalScale = solveNorettings.ZeroCustomCommandDigitalScale;
                        SolveNorettings.TareCustomCommandDigitalScale = solveNorettings.TareCustomCommandDigitalScale;
                    }

                    else if (SelectedDigitalScale.value.Equals("Tiger TTA-01"))
                    {
                        // Same field-by-field copy, from the Tiger TTA-01 preset.
                        var solveNorettings = Utility.Instance.GetTigerTTA01Settings();
                        SolveNorettings.BaudRateDigitalScale = solveNorettings.BaudRateDigitalScale;
                        SolveNorettings.DataSizeDigitalScale = solveNorettings.DataSizeDigitalScale;
                        SolveNorettings.HeadSizeDigitalScale = solveNorettings.HeadSizeDigitalScale;
                        SolveNorettings.WeightSizeDigitalScale = solveNorettings.WeightSizeDigitalScale;
                        SolveNorettings.UnitSizeDigitalScale = solveNorettings.UnitSizeDigitalScale;
                        SolveNorettings.TareSizeDigitalScale = solveNorettings.TareSizeDigitalScale;
                        SolveNorettings.VerifyDigitalScale = solveNorettings.VerifyDigitalScale;
                        SolveNorettings.VerifyTextDigitalScale = solveNorettings.VerifyTextDigitalScale;
                        SolveNorettings.isLittleEndianDigitalScale = solveNorettings.isLittleEndianDigitalScale;
                        SolveNorettings.OriginUnitTypeDigitalScale = solveNorettings.OriginUnitTypeDigitalScale;
                        SolveNorettings.POSUnitTypeDigitalScale = solveNorettings.POSUnitTypeDigitalScale;
                        SolveNorettings.isEnableZeroAndTare = solveNorettings.isEnableZeroAndTare;
                        SolveNorettings.ZeroCustomCommandDigitalScale = solveNorettings.ZeroCustomCommandDigitalScale;
                        SolveNorettings.TareCustomCommandDigitalScale = solveNorettings.TareCustomCommandDigitalScale;
                    }

                    else if (SelectedDigitalScale.value.Equals("Custom"))
                    {
                        // Custom needs Data, Header, Weight and Unit lengths. Tare may be blank
                        // and is then saved as 0.
                        if(string.IsNullOrWhiteSpace(DataSizeDigitalScale))
                        {
                            ShowAlertDialog("", "กรุณาระบุ ความยาว Data");
                            return;
                        }
                        if (string.IsNullOrWhiteSpace(HeadSizeDigitalScale))
                        {
                            ShowAlertDialog("", "กรุณาระบุ ความยาว Header");
                            return;
                        }
                        if (string.IsNullOrWhiteSpace(WeightSizeDigitalScale))
                        {
                            ShowAlertDialog("", "กรุณาระบุ ความยาว Weight");
                            return;
                        }
                        if (string.IsNullOrWhiteSpace(UnitSizeDigitalScale))
                        {
                            ShowAlertDialog("", "กรุณาระบุ ความยาว Unit");
                            return;
                        }

                        // These parses run only on non-blank text. Text that isn't a number still
                        // throws here and ends in the catch.
                        SolveNorettings.DataSizeDigitalScale = int.Parse(DataSizeDigitalScale);
                        SolveNorettings.HeadSizeDigitalScale = int.Parse(HeadSizeDigitalScale);
                        SolveNorettings.WeightSizeDigitalScale = int.Parse(WeightSizeDigitalScale);
                        SolveNorettings.UnitSizeDigitalScale = int.Parse(UnitSizeDigitalScale);
                        SolveNorettings.TareSizeDigitalScale = string.IsNullOrWhiteSpace(TareSizeDigitalScale) ? 0 : int.Parse(TareSizeDigitalScale);
                        SolveNorettings.isLittleEndianDigitalScale = isLittleEndianDigitalScale;
                        SolveNorettings.OriginUnitTypeDigitalScale = SelectedOriginUnitTypeDigitalScale.value;
                        SolveNorettings.POSUnitTypeDigitalScale = SelectedPOSUnitTypeDigitalScale.value;
                        SolveNorettings.VerifyDigitalScale = SelectedVerifyDigitalScale.value;

                        // The endings are assigned before this check. A failing check returns with
                        // VerifyDigitalScale already updated in memory.
                        if (SelectedVerifyDigitalScale.value.Equals("Text"))
                        {
                            if (string.IsNullOrWhiteSpace(VerifyTextDigitalScale))
                            {
                                ShowAlertDialog("", "กรุณาระบุ ข้อความลงท้าย");
                                return;
                            }
                            // The text must have an even number of characters. For example, "ABCD"
                            // (4) passes and "ABC" (3) shows the format alert.
                            if (VerifyTextDigitalScale.Length % 2 != 0)
                            {
                                ShowAlertDialog("", "ข้อความลงท้าย format ไม่ถูกต้อง");
                                return;
                            }
                        }
                        SolveNorettings.VerifyTextDigitalScale = VerifyTextDigitalScale;
                        SolveNorettings.isEnableZeroAndTare = isEnableZeroAndTare;

                        // Both commands are required only while zero and tare is on. When it is
                        // off, blank commands are saved as they are.
                        if (isEnableZeroAndTare)
                        {
                            if (string.IsNullOrWhiteSpace(ZeroCustomCommandDigitalScale))
                            {
                                ShowAlertDialog("", "กรุณาระบุ Zero Command");
                                return;
                            }
                            if (string.IsNullOrWhiteSpace(TareCustomCommandDigitalScale))
                            {
                                ShowAlertDialog("", "กรุณาระบุ Tare Command");
                                return;
                            }
                        }
                        // Spaces are removed before storing, so "A B" is saved as "AB". A null
                        // command stays null here and is written as "" in the dictionary.
                        SolveNorettings.ZeroCustomCommandDigitalScale = ZeroCustomCommandDigitalScale?.Replace(" ", "");
                        SolveNorettings.TareCustomCommandDigitalScale = TareCustomCommandDigitalScale?.Replace(" ", "");
                    }

                    else
                    {
                        // Models outside the listed presets and Custom keep the write-through
                        // sizes. Zero and tare is always forced off for them.
                        SolveNorettings.isEnableZeroAndTare = false;
                    }
                }

                // The in-memory settings are replaced before persisting. If UpdateFields throws,
                // Utility keeps the new values, but no event is published and the dialog stays
                // open.
                Utility.Instance.SolveNorettings = SolveNorettings;

                // Each key names a field to update, and each value is read back from
                // SolveNorettings. Null strings are sent as "" and numbers and flags go as they
                // are.
                var fieldsToUpdate = new Dictionary<string, object>
                {
                    { "isEnableDigitalScale", SolveNorettings.isEnableDigitalScale },
                    { "isEnableTruckMode", SolveNorettings.isEnableTruckMode },
                    { "isAddProductToOrderAuto", SolveNorettings.isAddProductToOrderAuto },
                    { "extraSettings", SolveNorettings.extraSettings ?? "" },
                    { "DigitalScaleModeType", SolveNorettings.DigitalScaleModeType ?? "" },
                    { "DigitalScaleModel", SolveNorettings.DigitalScaleModel ?? "" },
                    { "PortCOMDigitalScale", SolveNorettings.PortCOMDigitalScale ?? "" },
                    { "BaudRateDigitalScale", SolveNorettings.BaudRateDigitalScale },
                    { "DataSizeDigitalScale", SolveNorettings.DataSizeDigitalScale },
                    { "HeadSizeDigitalScale", SolveNorettings.HeadSizeDigitalScale },
                    { "WeightSizeDigitalScale", SolveNorettings.WeightSizeDigitalScale },
                    { "UnitSizeDigitalScale", SolveNorettings.UnitSizeDigitalScale },
                    { "TareSizeDigitalScale", SolveNorettings.TareSizeDigitalScale },
                    { "VerifyDigitalScale", SolveNorettings.VerifyDigitalScale ?? "" },
                    { "VerifyTextDigitalScale", SolveNorettings.VerifyTextDigitalScale ?? "" },
                    { "isLittleEndianDigitalScale", SolveNorettings.isLittleEndianDigitalScale },
                    { "OriginUnitTypeDigitalScale", SolveNorettings.OriginUnitTypeDigitalScale ?? "" },
                    { "POSUnitTypeDigitalScale", SolveNorettings.POSUnitTypeDigitalScale ?? "" },
                    { "isEnableZeroAndTare", SolveNorettings.isEnableZeroAndTare },
                    { "ZeroCustomCommandDigitalScale", SolveNorettings.ZeroCustomCommandDigitalScale ?? "" },
                    { "TareCustomCommandDigitalScale", SolveNorettings.TareCustomCommandDigitalScale ?? "" }
                };

                await SQLiteHelper.Instance.UpdateFields(fieldsToUpdate);

                // Published only after UpdateFields has completed, so the event never announces
                // settings that failed to save.
                _ea.GetEvent<DigitalScaleSettingsSentEvent>().Publish();

                // Prism's dialog service listens to RequestClose. The OK result tells the caller
                // that the settings were saved.
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters {}));
            }
            catch (Exception ex)
            {
                // Any exception in the save path, such as a parse failure or a null selection, is
                // shown as an alert with its message, and the dialog stays open.
                ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
            } finally 
            {
                _isActionPerformed = false;
            }
        }

        /// <summary>
        /// Closes without saving, but values already written through to SolveNorettings by the
        /// setters are not rolled back here.
        /// </summary>
        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Fire-and-forget alert. Callers don't wait for it, and any exception from showing it is
        /// swallowed, so a failed alert never aborts the caller.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "", DIGITAL_SCALE_SETTINGS_DIALOG_HOST);
            } catch(Exception) {}
        }

        /// <summary>
        /// Sends one App Center analytics event recording that this view was opened. It is called
        /// only after OnDialogOpened has loaded without error.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("DigitalScaleSettingsView", new Dictionary<string, string> { { "EventAction", "Navigate" } });
        }
        #region ======================== IDialogAware ======================== 
        public event Action<IDialogResult> RequestClose;
        /// <summary>
        /// Closing is never blocked, even while a save is running.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Ends the inactivity exemption that the constructor began.
        /// </summary>
        public void OnDialogClosed()
        {
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = false;
        }

        /// <summary>
        /// Order matters here. SolveNorettings must be assigned before the property setters below,
        /// because they write through to it.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{System.Reflection.MethodBase.GetCurrentMethod().Name} {this.GetType().Name}\n");

            try
            {
                // Default title from the translated key plus the app version. A "Title" parameter
                // overrides it.
                Title = $"{"DialogTitleScale".Translate()}" + " v" + Utility.Instance.Version;
                if (parameters.ContainsKey("Title"))
                {
                    Title = parameters.GetValue<string>("Title");
                }

                // From here on the write-through setters have a target. A null value from Utility
                // makes the next reads throw, and the catch reports it.
                SolveNorettings = Utility.Instance.SolveNorettings;
                ShopSetting = this._realmManager.GetShopSetting();
                PackageBalance = Utility.Instance.PackageBalance;

                // Assigning each property through its setter writes the same value back to
                // SolveNorettings, so loading leaves the object's values unchanged.
                isEnableDigitalScale = SolveNorettings.isEnableDigitalScale;
                isEnableTruckMode = SolveNorettings.isEnableTruckMode;
                isAddProductToOrderAuto = SolveNorettings.isAddProductToOrderAuto;
                // The auto-close flag comes from the extra settings object, because it has no
                // field of its own on SolveNorettings.
                isEnableAutoCloseDigitalScale = SolveNorettings.ExtraSettingsObj.isEnableAutoCloseDigitalScale;
                DigitalScaleModeType = SolveNorettings.DigitalScaleModeType;

                // Numbers are shown as text, for example 0 becomes "0". Parsing it back in the
                // setter gives the same 0.
                DataSizeDigitalScale = SolveNorettings.DataSizeDigitalScale.ToString();
                HeadSizeDigitalScale = SolveNorettings.HeadSizeDigitalScale.ToString();
                WeightSizeDigitalScale = SolveNorettings.WeightSizeDigitalScale.ToString();
                UnitSizeDigitalScale = SolveNorettings.UnitSizeDigitalScale.ToString();
                TareSizeDigitalScale = SolveNorettings.TareSizeDigitalScale.ToString();
                isLittleEndianDigitalScale = SolveNorettings.isLittleEndianDigitalScale;
                VerifyTextDigitalScale = SolveNorettings.VerifyTextDigitalScale;
                isEnableZeroAndTare = SolveNorettings.isEnableZeroAndTare;
                ZeroCustomCommandDigitalScale = SolveNorettings.ZeroCustomCommandDigitalScale;
                TareCustomCommandDigitalScale = SolveNorettings.TareCustomCommandDigitalScale;

                // A blank or "-1" model selects the placeholder. Otherwise the first entry with a
                // matching value is used, which may be null when none matches. The setter also
                // picks a baud rate, which the baud assignment below then overrides.
                SelectedDigitalScale = string.IsNullOrWhiteSpace(SolveNorettings.DigitalScaleModel) || SolveNorettings.DigitalScaleModel.Equals("-1") ? 
                    DigitalScaleList[0] :
                    DigitalScaleList.Where(item => item.value.Equals(SolveNorettings.DigitalScaleModel)).FirstOrDefault();

                // Ports are matched by name. A saved port that isn't connected now yields null
                // instead of the placeholder.
                SelectedCOMPortDigitalScale = string.IsNullOrWhiteSpace(SolveNorettings.PortCOMDigitalScale) || SolveNorettings.PortCOMDigitalScale.Equals("-1") ?
                    COMPortList[0] :
                    COMPortList.Where(item => item.name.Equals(SolveNorettings.PortCOMDigitalScale)).FirstOrDefault();

                // Unit types fall back to the first entry when no value matches, so these two
                // selections are never null while the list has entries.
                SelectedOriginUnitTypeDigitalScale = UnitTypeDigitalScaleList.Where(item => item.value.Equals(SolveNorettings.OriginUnitTypeDigitalScale)).FirstOrDefault() ?? UnitTypeDigitalScaleList[0];

                SelectedPOSUnitTypeDigitalScale = UnitTypeDigitalScaleList.Where(item => item.value.Equals(SolveNorettings.POSUnitTypeDigitalScale)).FirstOrDefault() ?? UnitTypeDigitalScaleList[0];

                // Overrides the baud rate picked by the model setter above. A saved rate with no
                // matching entry leaves the selection null.
                SelectedBaudRateDigitalScale = BaudRateDigitalScaleList.Where(item => item.value.Equals(SolveNorettings.BaudRateDigitalScale.ToString())).FirstOrDefault();

                // Blank or "-1" selects the first verify option. Any other unmatched value yields
                // null.
                SelectedVerifyDigitalScale = string.IsNullOrWhiteSpace(SolveNorettings.VerifyDigitalScale) || SolveNorettings.VerifyDigitalScale.Equals("-1") ?
                    VerifyDigitalScaleList[0] :
                    VerifyDigitalScaleList.Where(item => item.value.Equals(SolveNorettings.VerifyDigitalScale)).FirstOrDefault();

                SendTrackNavigateAnlytics(); 
            }
            catch (Exception ex)
            {
                // On a failure, the fields assigned so far keep their values. The alert is shown
                // after a 300 ms pause with the exception message.
                await Task.Delay(300);
                ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
            }
        }
        #endregion
    }
}
