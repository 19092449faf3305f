/*
 * Runs the truck weighing dialog: a truck is weighed on the way in and on the way out, and the two
 * weights give a net weight, a price and a barcode. Live readings arrive on the shared serial port
 * and are parsed by scale model. A reading goes into whichever box SelectedIndex points at, unless
 * that box is locked. Enough identical readings in a row make the value stable and lock the box
 * after a short blink. UpdateWeightDiff then derives the net weight, the deduction and the
 * barcode. From there the user can save a pause record to SQLite, print a label, or close the
 * dialog with a WeightInfo for the caller. OnDialogOpened must set SolveNorettings and Product
 * first, because the setters, the barcode and the price code all read them.
 */
using LibVLCSharp.Shared;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.LabelPrinter;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using RJCP.IO.Ports;
using Serilog;
using Serilog.Exceptions;
using Serilog.Formatting.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Timers;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Prism dialog view model. Its state lives in bindable properties that the serial handler, the
    /// two timers, the numpad callbacks and the commands all read and write.
    /// </summary>
    public class DigitalScaleTruckViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Name of the dialog host that every alert and package prompt in this class is shown in,
        /// so they appear over this dialog.
        /// </summary>
        private const string DIGITAL_SCALE_TRUCK_DIALOG_HOST = "DigitalScaleTruckDialogHost";
        /// <summary>
        /// Values stored in DeductUnitIndex: 0 means DeductWeight is kilograms (or the product
        /// unit), 1 means it is a percentage of the gross in/out difference.
        /// </summary>
        private const int DEDUCT_UNIT_KG = 0;
        private const int DEDUCT_UNIT_PERCENT = 1;

        private readonly IEventAggregator _ea;
        private readonly IDialogService _dialogService;
        private readonly RealmManager _realmManager;
        /// <summary>
        /// Poll timer created only for the CAS CL5200 model by DispatcherTimerCL5200; it is stopped
        /// in OnDialogClosed.
        /// </summary>
        DispatcherTimer timer;
        /// <summary>
        /// Ticks once a second and copies isReceiveData into isConnected, which drives the
        /// connection indicator.
        /// </summary>
        DispatcherTimer timerConnected;

        /// <summary>
        /// General rolling text log and a separate JSON error log, both built in the constructor
        /// and both private to this instance.
        /// </summary>
        private Serilog.Core.Logger _log;
        private Serilog.Core.Logger _logError;

        private bool _isLoading;
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        public string Title => "www.oblarex.example";
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Last barcode produced by UpdateBarcodeFormat. OnPrintBarcodeSticker prints it as is, so
        /// it must be refreshed after any change to the weight or price.
        /// </summary>
        private string _barcode;

        private Product _product;

        public Product Product
        {
            get { return _product; }
            set { SetProperty(ref _product, value); }
        }

        private bool _isShopBuyMode;

        public bool isShopBuyMode
        {
            get { return _isShopBuyMode; }
            set { SetProperty(ref _isShopBuyMode, value); }
        }

        private Member _member;

        public Member Member
        {
            get { return _member; }
            set { SetProperty(ref _member, value); }
        }

        /// <summary>
        /// 0 selects the "in" box and 1 the "out" box. Live scale readings go only into the
        /// selected box, and only while it is unlocked.
        /// </summary>
        private int _selectedIndex;

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set { SetProperty(ref _selectedIndex, value); }
        }

        private int _DeductUnitIndex;

        public int DeductUnitIndex
        {
            get { return _DeductUnitIndex; }
            set { SetProperty(ref _DeductUnitIndex, value); }
        }

        private double _productPrice;

        public double ProductPrice
        {
            get { return _productPrice; }
            set { SetProperty(ref _productPrice, value); }
        }

        private double _totalPrice;

        public double TotalPrice
        {
            get { return _totalPrice; }
            set { SetProperty(ref _totalPrice, value); }
        }

        /// <summary>
        /// Id of a saved pause record when the dialog reopens one. Submitting deletes that record;
        /// pausing again stores it under the same id.
        /// </summary>
        private int? _pauseId;

        public int? PauseId
        {
            get { return _pauseId; }
            set { SetProperty(ref _pauseId, value); }
        }

        private string _registrationPlate;

        public string RegistrationPlate
        {
            get { return _registrationPlate; }
            set { SetProperty(ref _registrationPlate, value); }
        }

        private string _driverName;

        public string DriverName
        {
            get { return _driverName; }
            set { SetProperty(ref _driverName, value); }
        }

        /// <summary>
        /// Kept as text for the numpad binding. convertToDouble parses it, and any unparsable text
        /// counts as 0.
        /// </summary>
        private string _deductWeight = "0";

        public string DeductWeight
        {
            get { return _deductWeight; }
            set
            {
                SetProperty(ref _deductWeight, value);
                // The setter recomputes the net weight and the barcode, so Product and
                // SolveNorettings must already be set whenever DeductWeight is assigned.
                UpdateWeightDiff();
            }
        }

        private string _deductWeightDesc;

        public string DeductWeightDesc
        {
            get { return _deductWeightDesc; }
            set { SetProperty(ref _deductWeightDesc, value); }
        }

        /// <summary>
        /// Net weight shown to the user, formatted by UpdateWeightDiff with at most three decimals.
        /// </summary>
        private string _weightNetDesc = "0.000";

        public string WeightNetDesc
        {
            get { return _weightNetDesc; }
            set { SetProperty(ref _weightNetDesc, value); }
        }

        /// <summary>
        /// Unix time in milliseconds of the "in" weighing; 0 means not yet weighed, and FormatTime
        /// shows 0 as a placeholder.
        /// </summary>
        private long _timeBefore;

        public long TimeBefore
        {
            get { return _timeBefore; }
            set { SetProperty(ref _timeBefore, value); }
        }

        /// <summary>
        /// Default caption until UpdateTimeBefore replaces it with the translated label and the
        /// clock time.
        /// </summary>
        private string _timeBeforeString = "ชั่ง(เข้า)";

        public string TimeBeforeString
        {
            get { return _timeBeforeString; }
            set { SetProperty(ref _timeBeforeString, value); }
        }

        private string _timeAfterString = "ชั่ง(ออก)";

        public string TimeAfterString
        {
            get { return _timeAfterString; }
            set { SetProperty(ref _timeAfterString, value); }
        }

        private long _timeAfter;
        
        public long TimeAfter
        {
            get { return _timeAfter; }
            set { SetProperty(ref _timeAfter, value); }
        }

        private double _weightBefore;
        
        public double WeightBefore
        {
            get { return _weightBefore; }
            set { SetProperty(ref _weightBefore, value); }
        }

        private double _weightAfter;
        
        public double WeightAfter
        {
            get { return _weightAfter; }
            set { SetProperty(ref _weightAfter, value); }
        }

        private double _weightDiff;
        
        public double WeightDiff
        {
            get { return _weightDiff; }
            set { SetProperty(ref _weightDiff, value); }
        }

        /// <summary>
        /// Set once more than five repeats of the same reading arrive. Cleared by a changed reading
        /// or by unlocking a box.
        /// </summary>
        private bool _isStable;
        
        public bool isStable
        {
            get { return _isStable; }
            set { SetProperty(ref _isStable, value); }
        }

        /// <summary>
        /// A locked box ignores live readings. Both locks are required before submitting; pausing
        /// needs only the "in" lock.
        /// </summary>
        private bool _isLockedBefore;
        
        public bool isLockedBefore
        {
            get { return _isLockedBefore; }
            set { SetProperty(ref _isLockedBefore, value); }
        }

        private bool _isLockedAfter;
        
        public bool isLockedAfter
        {
            get { return _isLockedAfter; }
            set { SetProperty(ref _isLockedAfter, value); }
        }

        /// <summary>
        /// First stage of the auto-lock. LockWeightBefore sets it, and the box locks 2 seconds
        /// later only if it is still set.
        /// </summary>
        private bool _isBlinkBefore;
        
        public bool isBlinkBefore
        {
            get { return _isBlinkBefore; }
            set { SetProperty(ref _isBlinkBefore, value); }
        }

        private bool _isBlinkAfter;
        
        public bool isBlinkAfter
        {
            get { return _isBlinkAfter; }
            set { SetProperty(ref _isBlinkAfter, value); }
        }

        /// <summary>
        /// Derived from the frame in the configured-layout branch only: a negative reading sets
        /// under-weight, and the stable-frame checks set over-weight.
        /// </summary>
        private bool _isUnderWeight;
        
        public bool isUnderWeight
        {
            get { return _isUnderWeight; }
            set { SetProperty(ref _isUnderWeight, value); }
        }

        private bool _isOverWeight;
        
        public bool isOverWeight
        {
            get { return _isOverWeight; }
            set { SetProperty(ref _isOverWeight, value); }
        }

        /// <summary>
        /// Number of beeps already played for the current lock. Beep stops at 3, which bounds the
        /// sound when several delayed lock continuations fire.
        /// </summary>
        private int _countSoundBeep;

        public int countSoundBeep
        {
            get { return _countSoundBeep; }
            set { SetProperty(ref _countSoundBeep, value); }
        }

        /// <summary>
        /// Previous parsed reading. SerialPort_DataReceived compares each new reading with it to
        /// count repeats.
        /// </summary>
        private double _cacheResult;

        public double cacheWeight
        {
            get { return _cacheResult; }
            set { SetProperty(ref _cacheResult, value); }
        }

        private int counterError = 0;

        public int CounterError
        {
            get { return counterError; }
            set { SetProperty(ref counterError, value); }
        }

        /// <summary>
        /// Consecutive repeats of cacheWeight; reset to 0 whenever the reading changes.
        /// </summary>
        private int countSameResult;

        /// <summary>
        /// One-shot guard for auto-add. Nothing in this class clears it, so auto-add runs at most
        /// once per instance.
        /// </summary>
        private bool _isAutoAddStarted;

        private SolveNorettings _solveNorettings;
        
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

        private bool _isStartDigitalScaleLog;
        
        public bool isStartDigitalScaleLog
        {
            get { return _isStartDigitalScaleLog; }
            set { SetProperty(ref _isStartDigitalScaleLog, value); }
        }

        private PermissionData _permission;
        
        public PermissionData Permission
        {
            get { return _permission; }
            set { SetProperty(ref _permission, value); }
        }

        private List<Staff> _staffList;
        
        public List<Staff> StaffList
        {
            get { return _staffList; }
            set { SetProperty(ref _staffList, value); }
        }

        /// <summary>
        /// Millisecond component of the clock at the previous tap of the developer-mode trigger.
        /// </summary>
        private int _lastKeystroke = DateTime.Now.Millisecond;
        private int countEnableDevMode = 0;

        private bool _isDeveloperMode;
        
        public bool isDeveloperMode
        {
            get { return _isDeveloperMode; }
            set { SetProperty(ref _isDeveloperMode, value); }
        }

        private UserPackageBalancesData _packageBalance;
        
        public UserPackageBalancesData PackageBalance
        {
            get { return _packageBalance; }
            set { SetProperty(ref _packageBalance, value); }
        }

        /// <summary>
        /// Developer log entries, newest first. Inserts are marshalled to the UI thread because
        /// callers run on timer or serial threads.
        /// </summary>
        private ObservableCollection<DevLog> _digitalScaleLogs;
        
        public ObservableCollection<DevLog> DigitalScaleLogs
        {
            get { return _digitalScaleLogs; }
            set { SetProperty(ref _digitalScaleLogs, value); }
        }

        private CCTVSetting _cctvSetting;

        public CCTVSetting CCTVSetting
        {
            get { return _cctvSetting; }
            set { SetProperty(ref _cctvSetting, value); }
        }

        /// <summary>
        /// Relation-price tables received in the open parameters and passed to ShopHelper when the
        /// price is resolved.
        /// </summary>
        private Dictionary<string, string> _relationPriceParentDict;

        public Dictionary<string, string> RelationPriceParentDict
        {
            get { return _relationPriceParentDict; }
            set { SetProperty(ref _relationPriceParentDict, value); }
        }

        private Dictionary<string, List<RelationPriceProduct>> _relationPriceDict;

        public Dictionary<string, List<RelationPriceProduct>> RelationPriceDict
        {
            get { return _relationPriceDict; }
            set { SetProperty(ref _relationPriceDict, value); }
        }

        /// <summary>
        /// Creates its own RealmManager and loggers and starts the connection timer at once; the
        /// serial port is opened later, in OnDialogOpened.
        /// </summary>
        public DigitalScaleTruckViewModel(IEventAggregator ea, IDialogService dialogService, IShopsRepository repository)
        {
            _ea = ea;
            _dialogService = dialogService;
            _realmManager = new RealmManager();
            DigitalScaleLogs = new ObservableCollection<DevLog>();

            // Both log files go to the OBLAREX\Logs folder under the user's local application
            // data.
            var log_file = $@"{Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}\OBLAREX\Logs";
            // Plain text log that rolls daily and on a 1 GiB size limit, keeping 14 files.
            _log = new LoggerConfiguration()
                .WriteTo.File(path: Path.Combine(log_file, "log.txt"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 14,
                    rollOnFileSizeLimit: true,
                    fileSizeLimitBytes: 1073741824)
                .CreateLogger();

            // Error log in JSON with exception details enriched, keeping 7 files under the same
            // rolling rules.
            _logError = new LoggerConfiguration()
                .Enrich.WithExceptionDetails()
                .WriteTo.File(path: Path.Combine(log_file, "error.txt"),
                    formatter: new JsonFormatter("\n\n",true,null),
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 7,
                    rollOnFileSizeLimit: true,
                    fileSizeLimitBytes: 1073741824)
                .CreateLogger();

            RelationPriceParentDict = new Dictionary<string, string>();
            RelationPriceDict = new Dictionary<string, List<RelationPriceProduct>>();

            // Runs on the dispatcher that is current when the view model is built, at background
            // priority.
            timerConnected = new DispatcherTimer(new TimeSpan(0, 0, 0, 1), DispatcherPriority.Background, (s, e) =>
            {
                isConnected = isReceiveData;
            }, Dispatcher.CurrentDispatcher);

            timerConnected.IsEnabled = true; // Enable the timer to start ticking
        }

        /// <summary>
        /// Every command below is created lazily on first access and then cached in its backing
        /// field.
        /// </summary>
        private DelegateCommand _pauseWeightInfoCommand;

        public DelegateCommand PauseWeightInfoCommand
            => _pauseWeightInfoCommand ?? (_pauseWeightInfoCommand = new DelegateCommand(OnPauseWeightInfo));

        private DelegateCommand _printBarcodeStickerCommand;

        public DelegateCommand PrintBarcodeStickerCommand
            => _printBarcodeStickerCommand ?? (_printBarcodeStickerCommand = new DelegateCommand(OnPrintBarcodeSticker));

        private DelegateCommand _addDeductWeightByNumpadCommand;

        public DelegateCommand AddDeductWeightByNumpadCommand =>
            _addDeductWeightByNumpadCommand ?? (_addDeductWeightByNumpadCommand = new DelegateCommand(OnAddDeductWeightByNumpad));

        private DelegateCommand _addWeightBeforeByNumpadCommand;

        public DelegateCommand AddWeightBeforeByNumpadCommand =>
            _addWeightBeforeByNumpadCommand ?? (_addWeightBeforeByNumpadCommand = new DelegateCommand(OnAddWeightBeforeByNumpad));

        private DelegateCommand _addWeightAfterByNumpadCommand;

        public DelegateCommand AddWeightAfterByNumpadCommand =>
            _addWeightAfterByNumpadCommand ?? (_addWeightAfterByNumpadCommand = new DelegateCommand(OnAddWeightAfterByNumpad));

        private DelegateCommand _addProductToOrderWithDigitalScaleCommand;

        public DelegateCommand AddProductToOrderWithDigitalScaleCommand => _addProductToOrderWithDigitalScaleCommand ?? (_addProductToOrderWithDigitalScaleCommand = new DelegateCommand(OnAddProductToOrderWithDigitalScaleAsync));

        private DelegateCommand _toggleAddProductToOrderAutoCommand;

        public DelegateCommand ToggleAddProductToOrderAutoCommand => _toggleAddProductToOrderAutoCommand ?? (_toggleAddProductToOrderAutoCommand = new DelegateCommand(OnToggleAddProductToOrderAuto));

        private DelegateCommand _enableDeveloperModeCommand;

        public DelegateCommand EnableDeveloperModeCommand =>
            _enableDeveloperModeCommand ?? (_enableDeveloperModeCommand = new DelegateCommand(OnEnableDeveloperMode));

        private DelegateCommand _clearDigitalScaleLogCommand;

        public DelegateCommand ClearDigitalScaleLogCommand =>
            _clearDigitalScaleLogCommand ?? (_clearDigitalScaleLogCommand = new DelegateCommand(OnClearDigitalScaleLog));


        private DelegateCommand _changeValueUpdatePriceProductCommand;

        public DelegateCommand ChangeValueUpdatePriceProductCommand =>
            _changeValueUpdatePriceProductCommand ?? (_changeValueUpdatePriceProductCommand = new DelegateCommand(OnChangeValueUpdatePriceProduct));

        private DelegateCommand _selectBeforeBoxCommand;

        public DelegateCommand SelectBeforeBoxCommand =>
            _selectBeforeBoxCommand ?? (_selectBeforeBoxCommand = new DelegateCommand(OnSelectBeforeBox));

        private DelegateCommand _selectAfterBoxCommand;

        public DelegateCommand SelectAfterBoxCommand =>
            _selectAfterBoxCommand ?? (_selectAfterBoxCommand = new DelegateCommand(OnSelectAfterBox));

        private DelegateCommand _selectPercentDeductUnitCommand;

        public DelegateCommand SelectPercentDeductUnitCommand =>
            _selectPercentDeductUnitCommand ?? (_selectPercentDeductUnitCommand = new DelegateCommand(OnSelectPercentDeductUnit));

        private DelegateCommand _selectKgDeductUnitCommand;

        public DelegateCommand SelectKgDeductUnitCommand =>
            _selectKgDeductUnitCommand ?? (_selectKgDeductUnitCommand = new DelegateCommand(OnSelectKgDeductUnit));

        private DelegateCommand _undoProductPriceCommand;

        public DelegateCommand UndoProductPriceCommand =>
            _undoProductPriceCommand ?? (_undoProductPriceCommand = new DelegateCommand(OnUndoProductPrice));

        private DelegateCommand _toggleLockAfterCommand;

        public DelegateCommand ToggleLockAfterCommand =>
            _toggleLockAfterCommand ?? (_toggleLockAfterCommand = new DelegateCommand(OnToggleLockAfter));

        private DelegateCommand _toggleLockBeforeCommand;

        public DelegateCommand ToggleLockBeforeCommand =>
            _toggleLockBeforeCommand ?? (_toggleLockBeforeCommand = new DelegateCommand(OnToggleLockBefore));

        private DelegateCommand _toggleStartDigitalScaleLogCommand;

        public DelegateCommand ToggleStartDigitalScaleLogCommand =>
            _toggleStartDigitalScaleLogCommand ?? (_toggleStartDigitalScaleLogCommand = new DelegateCommand(OnToggleStartDigitalScaleLog));

        private DelegateCommand<DevLog> _copyToClipboardCommand;

        public DelegateCommand<DevLog> CopyToClipboardCommand =>
            _copyToClipboardCommand ?? (_copyToClipboardCommand = new DelegateCommand<DevLog>(OnCopyToClipboardCommand));

        private DelegateCommand _reConnectedCommand;

        public DelegateCommand ReConnectedCommand =>
            _reConnectedCommand ?? (_reConnectedCommand = new DelegateCommand(OnReConnected));

        private LibVLCSharp.WPF.VideoView _vlcPlayer;

        public LibVLCSharp.WPF.VideoView VlcPlayer
        {
            get { return _vlcPlayer; }
            set { SetProperty(ref _vlcPlayer, value); }
        }

        /// <summary>
        /// Reopens the shared serial port and reattaches the data handler; it does nothing outside
        /// DigitalScale mode.
        /// </summary>
        private void OnReConnected()
        {
            try
            {
                if (!SolveNorettings.DigitalScaleModeType.Equals("DigitalScale"))
                {
                    return;
                }

                // An open port is closed first, so the second check finds it closed and always
                // reopens it.
                if (Utility.Instance.SerialPortStream != null && Utility.Instance.SerialPortStream.IsOpen)
                {
                    Utility.Instance.SerialPortStream.Close();
                }

                if (Utility.Instance.SerialPortStream != null && !Utility.Instance.SerialPortStream.IsOpen)
                {
                    Utility.Instance.SerialPortStream.Open();
                    _log.Information("Digital Scale Dialog DataReceived Start...");
                    // Removing before adding keeps exactly one subscription. A delegate built from
                    // the same instance method compares equal, so -= removes an existing handler.
                    Utility.Instance.SerialPortStream.DataReceived -= new EventHandler<SerialDataReceivedEventArgs>(SerialPort_DataReceived);
                    Utility.Instance.SerialPortStream.DataReceived += new EventHandler<SerialDataReceivedEventArgs>(SerialPort_DataReceived);
                }
            }
            catch (Exception ex)
            {
                _log.Information("Digital Scale Dialog DataReceived Error => msg: " + ex.Message);
                _logError.Error(ex, ex.Message);

                isConnected = false;

                HideLoading();

                // Port-state errors are matched by message text and get a reconnect-the-cable
                // alert. Any other error shows its own message.
                if (ex.Message.Contains("serial port state"))
                {
                    Utility.Instance.ShowAlertDialogWithForegroundAsync("เชื่อมต่อเครื่องชั่งไม่สำเร็จ", "กรุณาถอดสายเครื่องชั่งออกจากคอมพิวเตอร์ และเสียบใหม่อีกครั้ง", "", DIGITAL_SCALE_TRUCK_DIALOG_HOST);
                }
                else
                {
                    Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DIGITAL_SCALE_TRUCK_DIALOG_HOST);
                }
            }
        }

        /// <summary>
        /// Only moves the selection; unlike the numpad commands, it never opens a numpad.
        /// </summary>
        private void OnSelectBeforeBox()
        {
            SelectedIndex = 0;
        }

        private void OnSelectAfterBox()
        {
            SelectedIndex = 1;
        }

        /// <summary>
        /// Parses with the current culture and returns 0 for null, empty or malformed text.
        /// </summary>
        private double convertToDouble(string value)
        {
            double result = 0.0;
            if (double.TryParse(value, out result))
            {
                return result;
            }
            return 0;
        }

        private void OnCopyToClipboardCommand(DevLog log)
        {
            // Copies the message field only; the entry's text and timestamp are not copied.
            System.Windows.Clipboard.SetText(log.message);
            System.Windows.MessageBox.Show("คัดลอกข้อความสำเร็จ!");
        }

        /// <summary>
        /// Toggles the "in" lock. Unlocking clears the blink, the beep count and isStable, so the
        /// next stable run can lock the box again. Either way the "in" box becomes selected.
        /// </summary>
        private void OnToggleLockBefore()
        {
            isLockedBefore = !isLockedBefore;
            if (!isLockedBefore)
            {
                isBlinkBefore = false;
                countSoundBeep = 0;
                isStable = false;
            }
            SelectedIndex = 0;
        }

        /// <summary>
        /// Mirror of OnToggleLockBefore for the "out" box, which it selects.
        /// </summary>
        private void OnToggleLockAfter()
        {
            isLockedAfter = !isLockedAfter;
            if (!isLockedAfter)
            {
                isBlinkAfter = false;
                countSoundBeep = 0;
                isStable = false;
            }
            SelectedIndex = 1;
        }

        private void OnToggleStartDigitalScaleLog()
        {
            isStartDigitalScaleLog = !isStartDigitalScaleLog;
        }

        /// <summary>
        /// Net = |in - out| - deduction. Example: in 12000, out 4500 gives 7500. A 2 percent
        /// deduction is 150, giving 7350; a 50 kg deduction gives 7450. The absolute value makes
        /// the order of the two weighings irrelevant. Product.unit is read only when the deduction
        /// is not zero.
        /// </summary>
        private void UpdateWeightDiff()
        {
            var weightInOut = Math.Abs(WeightBefore - WeightAfter);
            var deductWeight = convertToDouble(DeductWeight);
            var deductWeightRealValue = deductWeight;

            // A percent deduction is taken from the gross difference, not from either single
            // weight.
            if (DeductUnitIndex == DEDUCT_UNIT_PERCENT)
            {
                deductWeightRealValue = weightInOut * deductWeight / 100;
            }

            if (deductWeightRealValue == 0)
            {
                DeductWeightDesc = "";
            }
            else
            {
                DeductWeightDesc = "หัก: " + deductWeightRealValue.ToString("0.###") + " " + Product.unit.name;
            }

            WeightDiff = weightInOut - deductWeightRealValue;
            WeightNetDesc = WeightDiff.ToString("0.###") ?? "";
            // The barcode embeds the weight or the price, so it is rebuilt every time the net
            // weight changes.
            UpdateBarcodeFormat();
        }

        /// <summary>
        /// Five taps, each no more than 250 ms after the previous one by the clock's millisecond
        /// component, enable developer mode and start the scale log.
        /// </summary>
        private void OnEnableDeveloperMode()
        {
            int diff = DateTime.Now.Millisecond - _lastKeystroke;
            if (diff > 250)
            {
                countEnableDevMode = 0;
            }

            countEnableDevMode += 1;
            if (countEnableDevMode == 5)
            {
                isStartDigitalScaleLog = true;
                isDeveloperMode = true;
                countEnableDevMode = 0;
            }
            _lastKeystroke = DateTime.Now.Millisecond;
        }

        /// <summary>
        /// Returns true at once when no staff member needs a PIN for this key. Otherwise an
        /// existing permission grants access. Without one, a PIN dialog sets the result in its
        /// callback, and the method returns whatever isVerify holds after ShowDialogSafe returns.
        /// </summary>
        private bool VerifyPinCode(bool access, List<Staff> selectedStaffList, string key)
        {
            if (selectedStaffList.Count == 0)
            {
                return true;
            }

            bool isVerify = access;
            if (!access)
            {
                var parameters = new DialogParameters
                {
                    { "StaffList", selectedStaffList },
                    { "PermissionKey", key }
                };

                _dialogService.ShowDialogSafe("VerifyPinCodeView", parameters, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        isVerify = true;
                    }
                    else
                    {
                        isVerify = false;
                    }
                });
            }
            return isVerify;
        }

        /// <summary>
        /// Set by a numpad price edit and cleared by undo. It is passed to the caller with OldPrice
        /// and the new price on submit.
        /// </summary>
        private bool _isUpdatePrice;
        
        public bool isUpdatePrice
        {
            get { return _isUpdatePrice; }
            set { SetProperty(ref _isUpdatePrice, value); }
        }

        private double _oldPrice;
        
        public double OldPrice
        {
            get { return _oldPrice; }
            set { SetProperty(ref _oldPrice, value); }
        }

        /// <summary>
        /// Unit reported by, or configured for, the scale. UnitType is the unit the POS shows;
        /// convertWeightValue converts between the two.
        /// </summary>
        private string _originalUnitType;
        
        public string OriginalUnitType
        {
            get { return _originalUnitType; }
            set { SetProperty(ref _originalUnitType, value); }
        }

        private string _unitType;
        
        public string UnitType
        {
            get { return _unitType; }
            set { SetProperty(ref _unitType, value); }
        }

        private string _portCOM;
        
        public string PortCOM
        {
            get { return _portCOM; }
            set { SetProperty(ref _portCOM, value); }
        }

        private string _barcodeFormat;
        
        public string BarcodeFormat
        {
            get { return _barcodeFormat; }
            set { SetProperty(ref _barcodeFormat, value); }
        }

        /// <summary>
        /// Starts true, so the indicator shows connected until the first one-second tick copies
        /// isReceiveData.
        /// </summary>
        private bool _isConnected = true;
        
        public bool isConnected
        {
            get { return _isConnected; }
            set { SetProperty(ref _isConnected, value); }
        }

        /// <summary>
        /// Set once a weight is typed on the numpad; from then on, live scale data is detached for
        /// the rest of the dialog.
        /// </summary>
        private bool _isEditWeight;
        
        public bool isEditWeight
        {
            get { return _isEditWeight; }
            set { SetProperty(ref _isEditWeight, value); }
        }

        /// <summary>
        /// Set by the serial handler on every data event; the connection timer reads it.
        /// </summary>
        private bool _isReceiveData;
        public bool isReceiveData
        {
            get { return _isReceiveData; }
            set { SetProperty(ref _isReceiveData, value); }
        }

        /// <summary>
        /// Opens the numpad with the current unit price. On OK it records the old price and applies
        /// rounding only when the product enables it. It writes the new price into the product's
        /// price fields, recomputes the total and refreshes the LCD customer display.
        /// </summary>
        private void OpenNumpadForChangeValueUpdatePriceProduct(Product product)
        {
            var parameters = new DialogParameters
            {
                { "Title", "ราคาขายต่อหน่วย" },
                { "ValueNumpad", product.price },
                { "NumpadType", NumpadType.UpdatePrice }
            };

            _dialogService.ShowDialogSafe("NumpadView", parameters, (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var newPrice = r.Parameters.GetValue<double>("ValueNumpad");
                    isUpdatePrice = true;
                    OldPrice = product.price;
                    // The rounding rule and value come from the same settings that OnDialogOpened
                    // uses to resolve the price.
                    var adjustPrice = product.enable_rounding ? Utility.Instance.AdjustRoundingNumber(newPrice, SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue) : newPrice;
                    ProductPrice = adjustPrice;
                    product.special_price = adjustPrice;
                    product.price = adjustPrice;

                    var totalPrice = ProductPrice.Multiply(WeightDiff);
                    TotalPrice = totalPrice.ToDouble();

                    if (SolveNorettings.isEnableCustomerDisplay)
                    {
                        switch (SolveNorettings.CustomerDisplayType)
                        {
                            // The display type is stored as text, so it is compared with the LCD
                            // enum's numeric string.
                            case string displayType when displayType.Equals(((int)CustomerDisplay.LCD).ToString("D")):
                                _ea.GetEvent<DigitalScaleSendEvent>().Publish(new DigitalScaleInfo()
                                {
                                    isOpen = true,
                                    productName = Product.name,
                                    productPrice = Utility.Instance.DisplayCurrencyType(ProductPrice, DisplayCurrencyType.symbol),
                                    productUnit = Product.unit.name,
                                    weight = WeightBefore,
                                    isEditWeight = this.isEditWeight,
                                    isOverWeight = this.isOverWeight,
                                    unit = UnitType,
                                    total = Utility.Instance.DisplayCurrencyType(TotalPrice, DisplayCurrencyType.symbol),
                                }); ;
                                break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// ScanBarcodeType 0 uses the product code alone. Type 1 appends the total price with 2
        /// implied decimals; type 2 appends the net weight with 3. Any other value leaves _barcode
        /// and BarcodeFormat unchanged. The product code falls back to Product.code when
        /// barcode_code is blank.
        /// </summary>
        private void UpdateBarcodeFormat()
        {
            int format = SolveNorettings.ScanBarcodeType;
            var productBarcode = string.IsNullOrWhiteSpace(Product.barcode_code) ? Product.code : Product.barcode_code;
            if (format == 0)
            {
                _barcode = productBarcode;
                BarcodeFormat = "บาร์โค้ด " + _barcode + ": รหัสสินค้าเท่านั้น " + _barcode;
            }
            else if (format == 1)
            {
                _barcode = GenerateBarcode(productBarcode, Convert.ToDecimal(TotalPrice), 2, SolveNorettings.ProductCodeDigit);
                // The shown split is code digits plus payload digits, always 11 in total. With
                // ProductCodeDigit 5 this is 5 + 6.
                BarcodeFormat = $"บาร์โค้ด {_barcode}: รหัสสินค้า({SolveNorettings.ProductCodeDigit}) + ราคา({11 - SolveNorettings.ProductCodeDigit})";
            }
            else if (format == 2)
            {
                _barcode = GenerateBarcode(productBarcode, Convert.ToDecimal(WeightDiff), 3, SolveNorettings.ProductCodeDigit);
                BarcodeFormat = $"บาร์โค้ด \"{_barcode}\": รหัสสินค้า({SolveNorettings.ProductCodeDigit}) + น้ำหนัก({11 - SolveNorettings.ProductCodeDigit})";
            }
        }

        /// <summary>
        /// Builds a 13-digit code from a fixed leading 2, the first productCodeDigit characters of
        /// the product code, the payload digits filling 11 - productCodeDigit places, and a check
        /// digit. Example: code "12345", 5 code digits and weight 7.6 with 3 decimals give "7.600",
        /// then "7600", then "007600". The body is "212345007600" and the full code
        /// "2123450076000". A payload wider than its places gives "Error Format ".
        /// </summary>
        private string GenerateBarcode(string productBarcode, decimal combinedPayload, int payloadDecimalDigit, int productCodeDigit)
        {
            int productCodeLength = productBarcode.Length;
            // Substring throws when the code is shorter than productCodeDigit, so the configured
            // digit count must not exceed the code length.
            string productCode = productBarcode.Substring(0, productCodeDigit);
            int remainingDigits = 11 - productCodeDigit;
            // Rounds to the requested decimals and drops the point. For example, total 125.5 with
            // 2 decimals becomes "12550" and then "012550" in six places.
            string combinedSection = Convert.ToString(combinedPayload.ToString($"F{payloadDecimalDigit}").Replace(".", "")).PadLeft(remainingDigits, '0');

            if (combinedSection.Length > remainingDigits)
            {
                // A payload wider than its space cannot be read back with its implied decimals
                // (7600 kg as "7600000" in six places would read as 760 kg), so no code is made
                // and the counter scale's fixed "Error Format " text stands in for it.
                return "Error Format ";
            }
            else if (combinedSection.Length < remainingDigits)
            {
                combinedSection = combinedSection.PadLeft(remainingDigits, '0');
            }

            // The leading 2 plus the code and the payload make 12 digits, which is the length
            // GenerateEAN13Checksum requires.
            string barcodeWithoutChecksum = $"2{productCode}{combinedSection}";
            int checksum = GenerateEAN13Checksum(barcodeWithoutChecksum);

            return $"{barcodeWithoutChecksum}{checksum}";
        }

        /// <summary>
        /// Standard EAN-13 check digit. Digits in even 1-based positions are weighted 3, those in
        /// odd positions 1. For "212345007600": odd positions 2+2+4+0+7+0 = 15, even positions
        /// (1+3+5+0+6+0)*3 = 45, sum 60, check digit 0.
        /// </summary>
        private int GenerateEAN13Checksum(string barcode)
        {
            // Throws for any length other than 12, so a product code that does not fill its
            // configured digits surfaces here as an exception.
            if (barcode.Length != 12)
            {
                throw new ArgumentException("EAN-13 barcode must be exactly 12 digits before adding the checksum.");
            }

            int sum = 0;

            for (int i = 0; i < barcode.Length; i++)
            {
                int digit = barcode[i] - '0';
                if ((i + 1) % 2 == 0)
                {
                    sum += digit * 3;
                }
                else
                {
                    sum += digit;
                }
            }

            // The outer modulo maps a sum that is already a multiple of 10 to 0 instead of 10.
            int checksum = (10 - (sum % 10)) % 10;
            return checksum;
        }

        /// <summary>
        /// The DeductUnitIndex setter does not recompute anything, so the net weight is refreshed
        /// here explicitly.
        /// </summary>
        private void OnSelectKgDeductUnit()
        {
            DeductUnitIndex = DEDUCT_UNIT_KG;
            UpdateWeightDiff();
        }

        private void OnSelectPercentDeductUnit()
        {
            DeductUnitIndex = DEDUCT_UNIT_PERCENT;
            UpdateWeightDiff();
        }

        /// <summary>
        /// Editing the price needs the price-edit permission or a staff PIN. It is then refused
        /// when wholesale, member level or relation pricing already applies, and otherwise allowed
        /// only if the shop setting enables price updates.
        /// </summary>
        private void OnChangeValueUpdatePriceProduct()
        {
            List<Staff> staffWithPermission = Utility.Instance.GetStaffWithPinCodePermission(StaffList, "shop_product_price_edit_access");
            if (VerifyPinCode(Permission?.shop_product_price_edit_access ?? false, staffWithPermission, "shop_product_price_edit_access"))
            {
                if (Utility.Instance.CheckUseWholeSalePrice(Product) || Utility.Instance.CheckMemberUsePriceLevel(Product) || Utility.Instance.CheckMemberUseRelationPrice(Product))
                {
                    Utility.Instance.ShowAlertDialogAsync("ไม่สามารถแก้ไขได้", "เนื่องจากลูกค้าได้ราคาพิเศษแล้ว", "", DIGITAL_SCALE_TRUCK_DIALOG_HOST);
                    return;
                }
                else if (ShopSetting.update_product_price)
                {
                    OpenNumpadForChangeValueUpdatePriceProduct(Product);
                }
                else
                {
                    Utility.Instance.ShowAlertDialogAsync("แก้ไขราคาขาย", "คุณยังไม่ได้เปิดใช้งาน \"แก้ไขราคาขาย\" กรุณาเปิดใช้งานในเมนูตั้งค่า", "", DIGITAL_SCALE_TRUCK_DIALOG_HOST);
                }
            }
        }

        /// <summary>
        /// Restores the price captured by the last numpad edit into the bound price and the
        /// product. It clears the edited-price flags, recomputes the total and refreshes the LCD
        /// display.
        /// </summary>
        private void OnUndoProductPrice()
        {
            ProductPrice = OldPrice;
            isUpdatePrice = false;
            Product.special_price = OldPrice;
            Product.price = OldPrice;
            Product.is_update_price_order_lines = false;
            Product.status_edited_price = false;

            var totalPrice = ProductPrice.Multiply(WeightDiff);
            TotalPrice = totalPrice.ToDouble();

            if (SolveNorettings.isEnableCustomerDisplay)
            {
                switch (SolveNorettings.CustomerDisplayType)
                {
                    case string displayType when displayType.Equals(((int)CustomerDisplay.LCD).ToString("D")):
                        _ea.GetEvent<DigitalScaleSendEvent>().Publish(new DigitalScaleInfo()
                        {
                            isOpen = true,
                            productName = Product.name,
                            productPrice = Utility.Instance.DisplayCurrencyType(ProductPrice, DisplayCurrencyType.symbol),
                            productUnit = Product.unit.name,
                            weight = WeightBefore,
                            isEditWeight = this.isEditWeight,
                            isOverWeight = this.isOverWeight,
                            unit = UnitType,
                            total = Utility.Instance.DisplayCurrencyType(TotalPrice, DisplayCurrencyType.symbol),
                        }); ;
                        break;
                }
            }
        }

        private void OnClearDigitalScaleLog()
        {
            if (DigitalScaleLogs != null)
            {
                DigitalScaleLogs.Clear();
            }
        }

        /// <summary>
        /// Assigning the value also persists it, but only once SolveNorettings exists, so early
        /// bindings before OnDialogOpened do not write settings.
        /// </summary>
        private bool _isAddProductToOrderAuto;

        public bool isAddProductToOrderAuto
        {
            get { return _isAddProductToOrderAuto; }
            set
            {
                SetProperty(ref _isAddProductToOrderAuto, value);
                if (SolveNorettings != null)
                {
                    SaveStatusSettings(value);
                }
            }
        }

        /// <summary>
        /// When the package lacks auto-add, it shows the upgrade prompt and sets the property back
        /// to false. That assignment re-enters the setter and calls this method with false, which
        /// stores false.
        /// </summary>
        async void SaveStatusSettings(bool value)
        {
            if (value && PackageBalance != null && PackageBalance.package_info.digital_scale_auto_add_product_to_cart_enable == false)
            {
                await Utility.Instance.ShowLimitPackageDialogAsync("กรุณาอัพเกรดแพคเกจ เพื่อใช้งานความสามารถ เพิ่มสินค้าลงตระกร้าอัตโนมัติ", "อัพเกรดแพคเกจ", DIGITAL_SCALE_TRUCK_DIALOG_HOST, (result) =>
                {
                    if (result == true)
                    {
                        Utility.OpenUrl("https://go.oblarex.example/core/package");
                    }
                });

                isAddProductToOrderAuto = false;
                return;
            }


            // Updates both the local settings and the shared Utility copy, so other screens see
            // the change before it is saved to SQLite.
            SolveNorettings.isAddProductToOrderAuto = value;
            Utility.Instance.SolveNorettings = SolveNorettings;
            await SQLiteHelper.Instance.UpdateField("isAddProductToOrderAuto", value);
        }

        /// <summary>
        /// Creates the CL5200 poll timer on the current dispatcher with a 500 ms interval and
        /// starts it.
        /// </summary>
        void DispatcherTimerCL5200()
        {
            timer = new DispatcherTimer(new TimeSpan(0, 0, 0, 0, 500),
                DispatcherPriority.Background, CL5200_Tick, // Call this method when timer ticks.
                Dispatcher.CurrentDispatcher);

            timer.IsEnabled = true;
        }

        /// <summary>
        /// Writes the fixed request string to the open port on each tick; the reply is parsed by
        /// GetValueForCL5200 in the data handler.
        /// </summary>
        private void CL5200_Tick(object sender, EventArgs e)
        {

            if (Utility.Instance.SerialPortStream != null && Utility.Instance.SerialPortStream.IsOpen)
            {
                // Send data to the serial port.
                byte[] data = Encoding.UTF8.GetBytes("R45F04,00\n");
                Utility.Instance.SerialPortStream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Flipping the property already runs SaveStatusSettings through its setter. The lines
        /// below repeat the same package check and store on the new value.
        /// </summary>
        private async void OnToggleAddProductToOrderAuto()
        {
            isAddProductToOrderAuto = !isAddProductToOrderAuto;

            if (isAddProductToOrderAuto && PackageBalance != null && PackageBalance.package_info.digital_scale_auto_add_product_to_cart_enable == false)
            {
                await Utility.Instance.ShowLimitPackageDialogAsync("กรุณาอัพเกรดแพคเกจ เพื่อใช้งานความสามารถ เพิ่มสินค้าลงตระกร้าอัตโนมัติ", "อัพเกรดแพคเกจ", DIGITAL_SCALE_TRUCK_DIALOG_HOST, (result) =>
                {
                    if (result == true)
                    {
                        Utility.OpenUrl("https://go.oblarex.example/core/package");
                    }
                });

                isAddProductToOrderAuto = false;
                return;
            }

            SolveNorettings.isAddProductToOrderAuto = isAddProductToOrderAuto;
            Utility.Instance.SolveNorettings = SolveNorettings;
            await SQLiteHelper.Instance.UpdateField("isAddProductToOrderAuto", isAddProductToOrderAuto);
        }

        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        /// <summary>
        /// Created once by ReadSerialPort with a 500 ms interval. It fires on a thread-pool thread,
        /// which is why WriteDataToLogs marshals collection updates to the dispatcher.
        /// </summary>
        private System.Timers.Timer _writeTimer;

        private bool _isEnableZeroAndTare;
        
        public bool isEnableZeroAndTare
        {
            get { return _isEnableZeroAndTare; }
            set { SetProperty(ref _isEnableZeroAndTare, value); }
        }

        /// <summary>
        /// Checks, in order: driver and plate filled, both boxes locked, and not both weights zero.
        /// It then removes any pause record, fills the shared WeightInfo and closes with OK.
        /// Driver, plate, total, net weight and price-edit data go to the caller.
        /// </summary>
        private async void OnAddProductToOrderWithDigitalScaleAsync()
        {
            if (string.IsNullOrEmpty(DriverName) || string.IsNullOrEmpty(RegistrationPlate))
            {
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), "กรุณากรอกข้อมูลของคนขับ และทะเบียนรถ", "", DIGITAL_SCALE_TRUCK_DIALOG_HOST);
                return;
            }

            if (!isLockedBefore || !isLockedAfter)
            {
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), "กรุณารอน้ำหนักนิ่ง หรือ กดล็อกน้ำหนักก่อน", "", DIGITAL_SCALE_TRUCK_DIALOG_HOST);
                return;
            }

            // Only both weights being zero is refused; a single zero weight still gives a net
            // weight equal to the other.
            if (WeightBefore == 0 && WeightAfter == 0)
            {
                ShowInvalidWeightAlert();
                return;
            }

            if (PauseId != null)
            {
                await SQLiteHelper.Instance.DeleteTruckWeightingPause((int)PauseId, null);
            }

            var parameters = new DialogParameters();
            parameters.Add("TYPE", "digitalScale");
            parameters.Add("TotalPrice", TotalPrice);
            parameters.Add("Weight", WeightDiff);
            parameters.Add("isUpdatePrice", isUpdatePrice);
            parameters.Add("OldPrice", OldPrice);
            parameters.Add("NewPrice", ProductPrice);

            // The WeightInfo on Utility is shared and reused; every field set here overwrites
            // whatever a previous weighing left.
            if (Utility.Instance.WeightInfo == null)
                Utility.Instance.WeightInfo = new WeightInfo();
            Utility.Instance.WeightInfo.weight_in = WeightBefore;
            Utility.Instance.WeightInfo.weight_out = WeightAfter;
            Utility.Instance.WeightInfo.weight_net = WeightDiff;

            // The raw deduction value is stored with its unit index, not the converted kilogram
            // amount, so a reader must apply the percent rule again.
            double weightDeduction = convertToDouble(DeductWeight);
            Utility.Instance.WeightInfo.weight_deduction = weightDeduction;
            Utility.Instance.WeightInfo.weight_deduction_type = DeductUnitIndex;
                
            // Stored as round-trip ISO 8601 text in UTC; OnDialogOpened parses it back with
            // DateTimeOffset.Parse.
            Utility.Instance.WeightInfo.weight_in_at = convertTimeMillisToDateTime(TimeBefore);
            Utility.Instance.WeightInfo.weight_out_at = convertTimeMillisToDateTime(TimeAfter);
            Utility.Instance.WeightInfo.driver_detail = new DriverDetail();
            Utility.Instance.WeightInfo.driver_detail.name = DriverName;
            Utility.Instance.WeightInfo.driver_detail.vehicle_registration_number = RegistrationPlate;

            parameters.Add("WeightInfo", Utility.Instance.WeightInfo);
            Utility.Instance.isTemporaryDisableAnimation = false;
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
        }

        /// <summary>
        /// The over-weight message wins over under-weight, and both replace the generic "must be
        /// greater than 0" text.
        /// </summary>
        private void ShowInvalidWeightAlert()
        {
            string message = "น้ำหนักต้องมากกว่า 0.0 " + UnitType + " ไม่สามารถเพิ่มลงตะกร้าได้";
            if (isOverWeight)
            {
                message = "น้ำหนักเกินกำหนด ไม่สามารถเพิ่มลงตะกร้าได้";
            }
            else if (isUnderWeight)
            {
                message = "น้ำหนักติดลบ ไม่สามารถเพิ่มลงตะกร้าได้";
            }
                
            Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), message, "", DIGITAL_SCALE_TRUCK_DIALOG_HOST);
        }

        /// <summary>
        /// Milliseconds since the Unix epoch converted to a UTC DateTimeOffset, formatted with the
        /// "o" round-trip pattern.
        /// </summary>
        private string convertTimeMillisToDateTime(long timeMillis)
        {
            var offset = DateTimeOffset.FromUnixTimeMilliseconds(timeMillis);
            return offset.ToString("o");
        }

        /// <summary>
        /// A "chrome" printer mode (any case) prints directly through LabelPrinterService. Any
        /// other mode publishes a weight-style label event with prices formatted without spaces.
        /// </summary>
        private void OnPrintBarcodeSticker()
        {
            var labelSticker = Utility.Instance.OrderStickerSetting;
            if (labelSticker.printerMode.ToLower() == "chrome")
            {
                LabelPrinterService.Instance.PrintWeightBarCodeLabelWithChrome(WeightDiff, TotalPrice, Product, _barcode, ProductPrice);
            }
            else
            {
                _ea.GetEvent<ShopPrintWeightLabelEvent>().Publish(new LabelSticker()
                {
                    Weight = $"{WeightDiff} {Product.unit.name}",
                    Price = Utility.Instance.DisplayCurrencyType(ProductPrice, DisplayCurrencyType.symbol).Replace(" ", ""),
                    TotalPrice = Utility.Instance.DisplayCurrencyType(TotalPrice, DisplayCurrencyType.symbol).Replace(" ", ""),
                    Name = Product.name,
                    UnitName = Product.unit.name,
                    Barcode = _barcode,
                    LabelStyle = "Weight",
                });
            }

        }

        /// <summary>
        /// Copies the weights, times, driver, deduction and product into a pause record. PauseId is
        /// carried so a reopened pause keeps its id when stored again.
        /// </summary>
        private async Task UpdatePauseWeightInfoAsync()
        {
            var weightingPause = new TruckWeightingPause();
            weightingPause.weightIn = WeightBefore;
            weightingPause.weightOut = WeightAfter;
            weightingPause.weightNet = WeightDiff;
            weightingPause.driverName = DriverName;
            weightingPause.vehicleRegisteredNumber = RegistrationPlate;

            weightingPause.weightInAt = convertTimeMillisToDateTime(TimeBefore);
            weightingPause.weightOutAt = convertTimeMillisToDateTime(TimeAfter);

            double weightDeduction = convertToDouble(DeductWeight);
            weightingPause.weightDeduct = weightDeduction;
            // The unit index is stored as text; OnDialogOpened reads it back with int.Parse.
            weightingPause.weightDeductType = this.DeductUnitIndex.ToString();

            weightingPause.productName = this.Product.name;
            weightingPause.productId = this.Product._id;

            if (PauseId != null)
            {
                weightingPause.id = PauseId;
            }

            await SQLiteHelper.Instance.SetTruckWeightingPause(weightingPause, null);
        }

        /// <summary>
        /// Pausing needs the driver, the plate and only the "in" lock, because the truck may not
        /// have been weighed out yet. The dialog then closes with Cancel, so the caller adds
        /// nothing to the order.
        /// </summary>
        private async void OnPauseWeightInfo()
        {
            if (string.IsNullOrEmpty(DriverName) || string.IsNullOrEmpty(RegistrationPlate))
            {
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), "กรุณากรอกข้อมูลของคนขับ และทะเบียนรถ", "", DIGITAL_SCALE_TRUCK_DIALOG_HOST);
                return;
            }

            if (!isLockedBefore)
            {
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), "กรุณารอน้ำหนักนิ่ง หรือ กดล็อกน้ำหนักก่อน", "", DIGITAL_SCALE_TRUCK_DIALOG_HOST);
                return;
            }

            await UpdatePauseWeightInfoAsync();

            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Negative numpad values are ignored. Assigning DeductWeight already recomputes the net
        /// weight through its setter, and the explicit call recomputes it once more.
        /// </summary>
        private void OnAddDeductWeightByNumpad()
        {
            var parameters = new DialogParameters
            {
                { "Title", "หักน้ำหนัก" },
                { "ValueNumpad", DeductWeight },
                { "NumpadType", NumpadType.DigitalScale }
            };

            _dialogService.ShowDialogSafe("NumpadView", parameters, (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var weight = r.Parameters.GetValue<double>("ValueNumpad");
                    if (weight >= 0)
                    {
                        DeductWeight = weight.ToString();
                        UpdateWeightDiff();
                    }
                }
            });
        }

        /// <summary>
        /// A first tap selects the box; a tap on the box that is already selected opens the numpad
        /// for it.
        /// </summary>
        private void OnAddWeightBeforeByNumpad()
        {
            if (SelectedIndex == 0)
            {
                OnAddWeightByNumpad("before");
            }

            SelectedIndex = 0;
        }

        private void OnAddWeightAfterByNumpad()
        {
            if (SelectedIndex == 1)
            {
                OnAddWeightByNumpad("after");
            }

            SelectedIndex = 1;
        }

        /// <summary>
        /// A typed weight takes over from the scale. The serial handler is detached so live frames
        /// cannot overwrite it, the box is locked and time-stamped, and three beeps play. The net,
        /// total, barcode and LCD display are then refreshed.
        /// </summary>
        private void OnAddWeightByNumpad(string target)
        {
            var parameters = new DialogParameters
            {
                { "Title", "จำนวนสินค้า" },
                { "ValueNumpad", target.Equals("before") ? WeightBefore : WeightAfter },
                { "NumpadType", NumpadType.DigitalScale }
            };

            _dialogService.ShowDialogSafe("NumpadView", parameters, (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var value = r.Parameters.GetValue<double>("ValueNumpad");

                    // Detaching happens only in DigitalScale mode, the same condition under which
                    // the handler is attached.
                    if (Utility.Instance.SerialPortStream != null && SolveNorettings.DigitalScaleModeType.Equals("DigitalScale"))
                        Utility.Instance.SerialPortStream.DataReceived -= new EventHandler<SerialDataReceivedEventArgs>(SerialPort_DataReceived);

                    isEditWeight = true;

                    if (target.Equals("before"))
                    {
                        // BeepFor3TimeAsync is not awaited, so the beeps play while the weight is
                        // being applied.
                        BeepFor3TimeAsync();
                        isLockedBefore = true;
                        UpdateTimeBefore(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        WeightBefore = value;
                    }
                    else
                    {
                        BeepFor3TimeAsync();
                        isLockedAfter = true;
                        UpdateTimeAfter(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        WeightAfter = value;
                    }

                    UpdateWeightDiff();
                    var totalPrice = ProductPrice.Multiply(WeightDiff);
                    TotalPrice = totalPrice.ToDouble();

                    UpdateBarcodeFormat();

                    if (SolveNorettings.isEnableCustomerDisplay)
                    {
                        switch (SolveNorettings.CustomerDisplayType)
                        {
                            case string displayType when displayType.Equals(((int)CustomerDisplay.LCD).ToString("D")):
                                _ea.GetEvent<DigitalScaleSendEvent>().Publish(new DigitalScaleInfo()
                                {
                                    isOpen = true,
                                    productName = Product.name,
                                    productPrice = Utility.Instance.DisplayCurrencyType(ProductPrice, DisplayCurrencyType.symbol),
                                    productUnit = Product.unit.name,
                                    weight = WeightDiff,
                                    isEditWeight = isEditWeight,
                                    isOverWeight = this.isOverWeight,
                                    unit = UnitType,
                                    total = Utility.Instance.DisplayCurrencyType(TotalPrice, DisplayCurrencyType.symbol),
                                }); ;
                                break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Returns false without an alert when not in DigitalScale mode or when no COM port is set.
        /// A missing scale model also shows an alert. "-1" counts as unset for both the model and
        /// the port.
        /// </summary>
        private bool CheckValidateDigitalScaleSetting()
        {
            if (!SolveNorettings.DigitalScaleModeType.Equals("DigitalScale"))
            {
                return false;
            }

            string digitalScaleModel = SolveNorettings.DigitalScaleModel;

            if (string.IsNullOrWhiteSpace(digitalScaleModel) || digitalScaleModel.Equals("-1"))
            {
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), "ไม่ได้ระบุ เครื่องชั่งดิจิตอล", "", DIGITAL_SCALE_TRUCK_DIALOG_HOST);
                return false;
            }

            string portCOMDigitalScale = SolveNorettings.PortCOMDigitalScale;
            if (string.IsNullOrWhiteSpace(portCOMDigitalScale) || portCOMDigitalScale.Equals("-1"))
            {
                return false;
            }
                
            return true;
        }

        /// <summary>
        /// Runs on a thread-pool task. It validates the settings, publishes the current state to
        /// the LCD display and opens the shared port if it is closed. It then attaches the data
        /// handler and starts the 500 ms log/display timer once.
        /// </summary>
        private async void ReadSerialPort()
        {
            await Task.Run(() =>
            {
                if (CheckValidateDigitalScaleSetting())
                {
                    string portCOM = SolveNorettings.PortCOMDigitalScale;
                    try
                    {
                        ShowLoading();

                        if (SolveNorettings.isEnableCustomerDisplay)
                        {
                            switch (SolveNorettings.CustomerDisplayType)
                            {
                                case string displayType when displayType.Equals(((int)CustomerDisplay.LCD).ToString("D")):
                                    _ea.GetEvent<DigitalScaleSendEvent>().Publish(new DigitalScaleInfo()
                                    {
                                        isOpen = true,
                                        productName = Product.name,
                                        productPrice = Utility.Instance.DisplayCurrencyType(ProductPrice, DisplayCurrencyType.symbol),
                                        productUnit = Product.unit.name,
                                        weight = WeightDiff,
                                        isEditWeight = this.isEditWeight,
                                        isOverWeight = this.isOverWeight,
                                        unit = UnitType,
                                        total = Utility.Instance.DisplayCurrencyType(TotalPrice, DisplayCurrencyType.symbol),
                                    }); ;
                                    break;
                            }
                        }
                        
                        var serialPort = Utility.Instance.SerialPortStream;
                        if (serialPort != null && !serialPort.IsOpen)
                        {
                            serialPort.Open();
                        }

                        _log.Information("Digital Scale Dialog DataReceived Start...");
                        serialPort.DataReceived += new EventHandler<SerialDataReceivedEventArgs>(SerialPort_DataReceived);

                        // The null check means repeated calls keep a single write timer.
                        if (_writeTimer == null)
                        {
                            _writeTimer = new System.Timers.Timer(500);
                            _writeTimer.Elapsed += WriteDataToLogs;
                            _writeTimer.Start();
                        }

                        HideLoading();
                    }
                    catch (Exception ex)
                    {
                        _log.Information("Digital Scale Dialog DataReceived Error => msg: " + ex.Message);
                        _logError.Error(ex, ex.Message);

                        HideLoading();

                        // Same message-text split as OnReConnected: port-state errors ask the user
                        // to replug the scale cable.
                        if (ex.Message.Contains("serial port state"))
                        {
                            Utility.Instance.ShowAlertDialogWithForegroundAsync("เชื่อมต่อเครื่องชั่งไม่สำเร็จ", "กรุณาถอดสายเครื่องชั่งออกจากคอมพิวเตอร์ และเสียบใหม่อีกครั้ง", "", DIGITAL_SCALE_TRUCK_DIALOG_HOST);
                        }
                        else
                        {
                            Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DIGITAL_SCALE_TRUCK_DIALOG_HOST);
                        }
                    }
                }
                else
                {
                    _log.Information("Digital Scale Dialog Invalid Settings");
                }
            });
        }

        /// <summary>
        /// Reverses the characters and drops '='. For example, "0.52100=" becomes "00125.0", which
        /// parses as 125.
        /// </summary>
        private string GetValueForSerialPort(string rawValue)
        {
            return new string(rawValue.Reverse().ToArray()).Replace("=", "");
        }

        /// <summary>
        /// Finds a sign, preferring '+' over '-', and keeps the text after its last occurrence.
        /// Spaces and "kg" are removed and the sign is put back, so "+  12.34kg" gives "+12.34".
        /// Text with neither sign gives "none".
        /// </summary>
        private string GetValueForBLE(string rawValue)
        {
            string operatorSelected = "none";
            if (rawValue.Contains("+"))
            {
                operatorSelected = "+";
            }
            else if (rawValue.Contains("-"))
            {
                operatorSelected = "-";
            }

            if (operatorSelected.Equals("none"))
            {
                return "none";
            }

            string value = rawValue.Substring(rawValue.LastIndexOf(operatorSelected) + 1)
                .Replace(" ", "")
                .Replace("kg", "");
            value = operatorSelected + value;
            return value;
        }

        private string GetValueForTigerTI01(string rawValue)
        {
            // Only frames longer than 6 characters have a header to check; shorter ones fall
            // through to the plain "kg" test.
            string head = rawValue.Length > 6 ? rawValue.Substring(0, 6) : "";

            if (head.ToLower().Contains("st,gs,") && rawValue.ToLower().Contains("kg"))
            {
                // Keeps only digits and dots, then appends a trailing 0. "ST,GS,  1.25kg" becomes
                // "1.250". Both branches apply the same transform, and any frame without "kg"
                // gives "none".
                string weightPosition = System.Text.RegularExpressions.Regex.Replace(rawValue.Replace(Environment.NewLine, ""), "[^0-9.]+", "");

                if (string.IsNullOrWhiteSpace(weightPosition)) return "none";

                weightPosition += "0";
                return weightPosition;
            }
            else if (rawValue.ToLower().Contains("kg"))
            {
                string weightPosition = System.Text.RegularExpressions.Regex.Replace(rawValue.Replace(Environment.NewLine, ""), "[^0-9.]+", "");
                
                if (string.IsNullOrWhiteSpace(weightPosition)) return "none";

                weightPosition += "0";
                return weightPosition;
            }

            return "none";
        }

        /// <summary>
        /// Handles replies containing the fixed reply tag. Six hex characters after the last ":W="
        /// are the raw count, and one digit after the last ".w=" is the number of decimal places.
        /// Example: "0004D2" is 1234, and with 3 places that is 1.234. Any parse error is logged
        /// and gives "none".
        /// </summary>
        private string GetValueForCL5200(string rawValue)
        {
            try
            {
                if (rawValue.Contains("W45F04,00"))
                {
                    var decimalRawValue = rawValue.Substring(rawValue.LastIndexOf(":W=") + 3).Substring(0, 6);
                    var decimalPoint = rawValue.Substring(rawValue.LastIndexOf(".w=") + 3).Substring(0, 1);

                    long decValue = Convert.ToInt64(decimalRawValue, 16);

                    var decSplitter = Math.Pow(10.0, double.Parse(decimalPoint));
                    var weight = decimal.Parse(decValue.ToString()).Divide(decSplitter);
                    return weight.ToString();
                }

            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }

            return "none";
        }

        /// <summary>
        /// Splits on single spaces and needs more than two parts. The second part is lowercased
        /// with 'p' removed, so "W 12.50 kg" gives "12.50".
        /// </summary>
        private string GetValueForWintec(string rawValue)
        {
            try
            {
                string[] spRawValue = rawValue.Split(' ');
                if (spRawValue.Length > 2)
                {
                    return spRawValue[1].ToLower().Replace("p", "");
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }

            return "none";
        }

        /// <summary>
        /// Number of trailing check bytes: 1 for CR or LF, 2 for CRLF, and half the hex length for
        /// Text (for example "0D0A" is 2). Any other setting means no check.
        /// </summary>
        private int getOptionSize()
        {
            switch (SolveNorettings.VerifyDigitalScale)
            {
                case "CR":
                case "LF":
                    return 1;
                case "CRLF":
                    return 2;
                case "Text":
                    return (SolveNorettings.VerifyTextDigitalScale).Length / 2;
            }
            return 0;
        }

        /// <summary>
        /// Hex dump and parse summary of the latest frame; WriteDataToLogs copies them into the
        /// developer log.
        /// </summary>
        public String weightHexDebug
        {
            get;
            set;
        }
        public String weightTextDebug
        {
            get;
            set;
        }

        /// <summary>
        /// Handles each batch of bytes from the scale. Configured-layout models are sliced by byte
        /// offsets from the settings; other models are parsed as text by a per-model function. Both
        /// paths track repeats, feed the selected unlocked box, recompute the totals and, once
        /// stable, lock the box on the UI thread and may auto-add.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPortStream spL = (SerialPortStream)sender;

            try
            {
                isReceiveData = true;
                // More than 100 waiting bytes means frames have piled up. Both buffers are cleared
                // and this event is dropped, so the next frame starts clean.
                if (spL.BytesToRead > 100)
                {
                    spL.DiscardOutBuffer();
                    spL.DiscardInBuffer();
                    return;
                }

                // Everything currently buffered is read as one frame, so a frame split across two
                // events fails the exact-length check below.
                byte[] newByte = new byte[spL.BytesToRead];
                _ = spL.Read(newByte, 0, newByte.Length);

                weightHexDebug = $"{BitConverter.ToString(newByte).Replace("-", " ")}({newByte.Length})";


                // These models use the configurable byte layout from the settings: head, weight,
                // unit, trailing check and optional tare bytes.
                if (SolveNorettings.DigitalScaleModel.Equals("Custom") || SolveNorettings.DigitalScaleModel.Equals("Tiger TPRS-01A")|| SolveNorettings.DigitalScaleModel.Equals("Tiger TTA-01") || SolveNorettings.DigitalScaleModel.Equals("Sunford") || SolveNorettings.DigitalScaleModel.Equals("SunfordScientific"))
                {
                    int dataSize = SolveNorettings.DataSizeDigitalScale;
                    int headSize = SolveNorettings.HeadSizeDigitalScale;
                    int weightSize = SolveNorettings.WeightSizeDigitalScale;
                    int unitSize = SolveNorettings.UnitSizeDigitalScale;
                    int tareSize = SolveNorettings.TareSizeDigitalScale;

                    int optionSize = getOptionSize();
                    // A frame is used only when its length equals data plus tare exactly. Example:
                    // data 12 and tare 0 needs exactly 12 bytes; any other length only updates the
                    // debug text.
                    var fullSize = dataSize + tareSize;

                    double convertedWeight = 0;
                    double convertedTare = 0;
                    var result = true;
                    string weightArrey = "";
                    if (fullSize == newByte.Length && weightSize > 0)
                    {
                        //แปลงเลขน้ำหนัก
                        if (weightSize > 0)
                        {
                            // The weight is sliced right after the head. With head 1 and weight 7,
                            // bytes 1 to 7 are decoded to ASCII and reduced to sign, digits and
                            // dot.
                            var baWeight = newByte.Skip(headSize).Take(weightSize).ToArray();
                            var hexWeight = EDCLib.Helper.EDCHelper.Instance.ByteArrayToHexString(baWeight, SolveNorettings.isLittleEndianDigitalScale);
                            var asciiWeight = EDCLib.Helper.EDCHelper.Instance.HexStringToAscii(hexWeight);
                            weightArrey = Regex.Replace(asciiWeight.Replace(Environment.NewLine, ""), "[^-0-9.]+", "");
                            double.TryParse(weightArrey, out convertedWeight);
                        }
                        //แปลงหน่วยน้ำหนัก
                        if (unitSize > 0)
                        {
                            var baUnitType = newByte.Skip(headSize + weightSize).Take(unitSize).ToArray();
                            var hexUnitType = EDCLib.Helper.EDCHelper.Instance.ByteArrayToHexString(baUnitType, SolveNorettings.isLittleEndianDigitalScale);
                            var asciiUnitType = EDCLib.Helper.EDCHelper.Instance.HexStringToAscii(hexUnitType);
                            var textUnitTypeParsed = Regex.Replace(asciiUnitType.Replace(Environment.NewLine, "").ToLower(), "[^kglb]+", "");
                            // "Nothing" means the unit comes from the frame itself; otherwise the
                            // configured unit overrides what the frame says.
                            string realOriginUnitType = SolveNorettings.OriginUnitTypeDigitalScale.Equals("Nothing") ? textUnitTypeParsed : SolveNorettings.OriginUnitTypeDigitalScale;
                            string realPosUnitType = SolveNorettings.POSUnitTypeDigitalScale.Equals("Nothing") ? textUnitTypeParsed : SolveNorettings.POSUnitTypeDigitalScale;
                            OriginalUnitType = realOriginUnitType;
                            UnitType = realPosUnitType;
                            convertedWeight = convertWeightValue(convertedWeight, realOriginUnitType, realPosUnitType);
                        }

                        //ตรวจสอบตำแหน่งสุดท้าย
                        if (optionSize > 0)
                        {
                            // The check bytes are the last optionSize bytes of the data part,
                            // before any tare. With data 12 and CRLF, bytes 10 and 11 must read
                            // 0D0A, or the frame is rejected.
                            var baOption = newByte.Skip(dataSize - optionSize).Take(optionSize).ToArray();
                            var hexOption = EDCLib.Helper.EDCHelper.Instance.ByteArrayToHexString(baOption, SolveNorettings.isLittleEndianDigitalScale);
                            switch (SolveNorettings.VerifyDigitalScale)
                            {
                                case "CR":
                                    result = hexOption.Equals("0D");
                                    break;
                                case "LF":
                                    result = hexOption.Equals("0A");
                                    break;
                                case "CRLF":
                                    result = hexOption.Equals("0D0A");
                                    break;
                                case "Text":
                                    result = hexOption.Equals(SolveNorettings.VerifyTextDigitalScale.ToUpper());
                                    break;
                            }
                        }

                        // Over-weight is cleared on every frame and set again only by the
                        // stable-frame checks below; a negative reading counts as under-weight.
                        isOverWeight = false;
                        isUnderWeight = convertedWeight < 0;

                        // The tare and status checks run only after earlier frames have already
                        // made the reading stable.
                        if (this.isStable)
                        {
                            if (SolveNorettings.DigitalScaleModel.Equals("Tiger TPRS-01A") || newByte.Length > dataSize)
                            {
                                //แปลงเลขน้ำหนัก Tare
                                if (dataSize > 0 && newByte.Length > dataSize)
                                {
                                    var baWeightTare = newByte.Skip(dataSize).ToArray();
                                    var hexWeightTare = EDCLib.Helper.EDCHelper.Instance.ByteArrayToHexString(baWeightTare, SolveNorettings.isLittleEndianDigitalScale);
                                    var asciiWeightTare = EDCLib.Helper.EDCHelper.Instance.HexStringToAscii(hexWeightTare);
                                    var weightTareParsed = Regex.Replace(asciiWeightTare.Replace(Environment.NewLine, ""), "[^0-9.]+", "");
                                    double.TryParse(weightTareParsed, out convertedTare);
                                    convertedTare = convertWeightValue(convertedTare, this.OriginalUnitType, this.UnitType);

                                    // One status byte right after the unit is compared with two
                                    // fixed codes. Together with the zero weight and tare values,
                                    // a mismatch marks the reading as over-weight.
                                    var baIsStable = newByte.Skip(headSize + weightSize + unitSize).Take(1).ToArray();
                                    var hexIsStable = EDCLib.Helper.EDCHelper.Instance.ByteArrayToHexString(baIsStable, false);

                                    // The limit depends on UnitType; gross plus tare above it
                                    // marks the reading as over-weight.
                                    var weightLimit = getWeightLimit();

                                    if (convertedWeight == 0 && convertedTare == 0 && !hexIsStable.Equals("1B"))
                                    {
                                        isOverWeight = true;
                                    }
                                    else if (convertedWeight == 0 && convertedTare > 0 && !hexIsStable.Equals("3B"))
                                    {
                                        isOverWeight = true;
                                    }
                                    else if ((convertedWeight + convertedTare) > weightLimit)
                                    {
                                        isOverWeight = true;
                                    }
                                }
                            }
                        }

                        // A frame that failed the trailing check changes no weight, total or
                        // stability state.
                        if (result)
                        {
                            if (convertedWeight <= 0)
                            {
                                countSoundBeep = 0;
                            }

                            // Equal readings add to the run. A new value restarts it and clears
                            // both blinks, and the pending delayed lock in LockWeightBefore/After
                            // sees the cleared blink and cancels itself.
                            if (cacheWeight == convertedWeight)
                            {
                                countSameResult++;
                            }
                            else
                            {
                                cacheWeight = convertedWeight;
                                countSameResult = 0;
                                countSoundBeep = 0;

                                isBlinkBefore = false;
                                isBlinkAfter = false;
                                isStable = false;
                            }

                            if (SelectedIndex == 0 && !this.isLockedBefore)
                            {
                                WeightBefore = convertedWeight;
                            }
                            else if (SelectedIndex == 1 && !this.isLockedAfter)
                            {
                                WeightAfter = convertedWeight;
                            }

                            UpdateWeightDiff();
                            var totalPrice = ProductPrice.Multiply(WeightDiff);
                            // A negative reading shows a total of 0; only this branch zeroes the
                            // total for under-weight.
                            TotalPrice = isUnderWeight ? 0 : totalPrice.ToDouble();

                            // The count restarts at 0 on a change, so it takes seven identical
                            // readings in a row (the new one plus six repeats) to exceed 5 and
                            // become stable.
                            if (countSameResult > 5)
                            {
                                isStable = true;
                                // Only positive stable weights lock a box; a stable zero or
                                // negative reading never does.
                                if (convertedWeight > 0)
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        // While the box stays unlocked, every further stable frame
                                        // calls the lock method again. Each call restarts the time
                                        // stamp and adds another 2-second continuation, and the
                                        // beep counter limits the resulting sounds.
                                        if (SelectedIndex == 0 && !isLockedBefore)
                                        {
                                            LockWeightBefore();
                                        }
                                        else if (SelectedIndex == 1 && !isLockedAfter)
                                        {
                                            LockWeightAfter();
                                        }

                                        // Auto-add runs once, on the first stable frame after
                                        // both boxes are locked and the driver and plate are
                                        // filled in.
                                        if (this.isAddProductToOrderAuto && isLockedBefore && isLockedAfter && !_isAutoAddStarted && !string.IsNullOrEmpty(DriverName) && !string.IsNullOrEmpty(RegistrationPlate))
                                        {
                                            _isAutoAddStarted = true;
                                            this.OnAddProductToOrderWithDigitalScaleAsync();
                                        }
                                    });
                                }
                            }
                        }
                    }

                    // Debug summary: expected size, actual size, weight size, the parsed text, the
                    // check result, the weight and the tare.
                    weightTextDebug = $"1.{fullSize} 2.{newByte.Length} 3.{weightSize} wa={weightArrey} v={result} w={convertedWeight} t={convertedTare}";
                }
                else
                {
                    // Other models decode the whole frame to ASCII and pick a parser by model
                    // name. An unknown model returns without changing anything.
                    string weightHex, weightAscii;
                    weightHex = EDCLib.Helper.EDCHelper.Instance.ByteArrayToHexString(newByte, SolveNorettings.isLittleEndianDigitalScale);
                    weightAscii = EDCLib.Helper.EDCHelper.Instance.HexStringToAscii(weightHex);

                    string weight = "";
                    switch (SolveNorettings.DigitalScaleModel)
                    {
                        case "Tiger TPLS-01P":
                            weight = GetValueForSerialPort(weightAscii);
                            break;
                        case "Tiger TI-01":
                        case "Bluetooth Adapter":
                            weight = GetValueForTigerTI01(weightAscii);
                            break;
                        case "Tiger TWT-01":
                        case "CAS ED30H":
                            weight = GetValueForBLE(weightAscii);
                            break;
                        case "CAS CL5200":
                            weight = GetValueForCL5200(weightAscii);
                            break;
                        case "Wintec":
                            weight = GetValueForWintec(weightAscii);
                            break;
                        default:
                            return;
                    }


                    // "none" from a parser means the frame held no weight, and it is skipped
                    // entirely.
                    if (weight.Equals("none")) return;

                    if (double.TryParse(weight, out double convertedWeight))
                    {
                        if (convertedWeight <= 0)
                        {
                            countSoundBeep = 0;
                        }

                        // Repeated zero readings return early, so an empty scale never builds a
                        // stable run in this branch.
                        if (cacheWeight == convertedWeight)
                        {
                            if (convertedWeight == 0)
                            {
                                return;
                            }
                            countSameResult++;
                        }
                        else
                        {
                            cacheWeight = convertedWeight;
                            countSameResult = 0;
                            countSoundBeep = 0;

                            isBlinkBefore = false;
                            isBlinkAfter = false;
                            isStable = false;
                        }

                        if (SelectedIndex == 0 && !this.isLockedBefore)
                        {
                            WeightBefore = convertedWeight;
                        }
                        else if (SelectedIndex == 1 && !this.isLockedAfter)
                        {
                            WeightAfter = convertedWeight;
                        }

                        UpdateWeightDiff();
                        var totalPrice = ProductPrice.Multiply(WeightDiff);
                        // Unlike the configured-layout branch, the total is not zeroed for
                        // negative readings here.
                        TotalPrice = totalPrice.ToDouble();

                        if (countSameResult > 5)
                        {
                            isStable = true;
                            if (convertedWeight > 0)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (SelectedIndex == 0 && !this.isLockedBefore)
                                    {
                                        LockWeightBefore();
                                    }
                                    else if (SelectedIndex == 1 && !this.isLockedAfter)
                                    {
                                        LockWeightAfter();
                                    }

                                    if (this.isAddProductToOrderAuto && isLockedBefore && isLockedAfter && !_isAutoAddStarted && !string.IsNullOrEmpty(DriverName) && !string.IsNullOrEmpty(RegistrationPlate))
                                    {
                                        _isAutoAddStarted = true;
                                        this.OnAddProductToOrderWithDigitalScaleAsync();
                                    }
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and, when developer logging is on, added to the on-screen log
                // through the dispatcher because this handler runs off the UI thread.
                _logError.Error(ex, ex.Message);

                if (isDeveloperMode && isStartDigitalScaleLog)
                {
                    var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        DigitalScaleLogs.Insert(0, new DevLog()
                        {
                            index = DigitalScaleLogs.Count + 1,
                            message = ex.Message,
                            timestamp = timestamp.ToString()
                        });
                    });
                }
            }
        }

        /// <summary>
        /// Stores the raw time and rebuilds the caption with the translated label and an HH:mm:ss
        /// clock time.
        /// </summary>
        private void UpdateTimeBefore(long time)
        {
            TimeBefore = time;
            TimeBeforeString = "WeightingBeforeLabel".Translate() + ": " + FormatTime(time);
        }

        private void UpdateTimeAfter(long time)
        {
            TimeAfter = time;
            TimeAfterString = "WeightingAfterLabel".Translate() + ": " + FormatTime(time);
        }

        /// <summary>
        /// 0 shows "--:--:--". Any other value goes through Utility's Unix time conversion, then to
        /// text and back with DateTime.Parse in the current culture, and is formatted as HH:mm:ss.
        /// </summary>
        private string FormatTime(long value)
        {
            if (value == 0)
            {
                return "--:--:--";
            }
            var valueStr = value.ToString();
            if (double.TryParse(valueStr, out var doubleValue))
            {
                valueStr = Utility.Instance.UnixTimeStampToDateTime(doubleValue).ToString();
            }
            var timeParsed = DateTime.Parse(valueStr);
            return timeParsed.ToString("HH:mm:ss");
        }

        /// <summary>
        /// Two-phase lock: the box blinks and is time-stamped at once, and locks 2 seconds later
        /// unless the blink was cleared in between by a changed reading or by unlocking. The beep
        /// count is reset only when a new blink starts.
        /// </summary>
        private void LockWeightBefore()
        {
            if (!isBlinkBefore)
            {
                countSoundBeep = 0;
            }
            isBlinkBefore = true;

            UpdateTimeBefore(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

            // The continuation is not awaited, so the lock and the beep happen after this method
            // has returned.
            Task.Delay(2000).ContinueWith(_ =>
            {
                if (!isBlinkBefore) return;
                isLockedBefore = true;
                Beep();
            });
        }

        private void LockWeightAfter()
        {
            if (!isBlinkAfter)
            {
                countSoundBeep = 0;
            }
            isBlinkAfter = true;

            UpdateTimeAfter(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

            Task.Delay(2000).ContinueWith(_ =>
            {
                if (!isBlinkAfter) return;
                isLockedAfter = true;
                Beep();
            });
        }

        /// <summary>
        /// Plays one beep after 100 ms, but only while fewer than three have played since
        /// countSoundBeep was last reset.
        /// </summary>
        private async void Beep()
        {
            if (countSoundBeep < 3)
            {
                countSoundBeep += 1;
                await Task.Delay(100);
                Console.Beep();
            }
        }

        /// <summary>
        /// Always plays three beeps 100 ms apart, regardless of countSoundBeep; used when a weight
        /// is typed on the numpad.
        /// </summary>
        private async void BeepFor3TimeAsync()
        {
            for (int i = 0; i < 3; i++)
            {
                await Task.Delay(100);
                Console.Beep();
            }
        }

        /// <summary>
        /// Converts between kg, g ("k" is treated like "g") and lb with the pound factor 0.45359237
        /// kg. For example, 1500 g to kg gives 1.5, and 2 kg to lb gives about 4.409. Any unit pair
        /// not listed returns the value unchanged.
        /// </summary>
        static double convertWeightValue(double value, string originUnitType, string posUnitType)
        {
            switch (originUnitType)
            {
                case "kg":
                    if (posUnitType.Equals("g"))
                    {
                        value *= 1000;
                    }
                    else if (posUnitType.Equals("lb"))
                    {
                        value /= 0.45359237;
                    }
                    break;
                case var _ when "k".Equals(originUnitType) || "g".Equals(originUnitType):
                    if (posUnitType.Equals("kg"))
                    {
                        value /= 1000;
                    }
                    else if (posUnitType.Equals("lb"))
                    {
                        value /= 453.59237;
                    }
                    break;
                case "lb":
                    if (posUnitType.Equals("g"))
                    {
                        value *= 453.59237;
                    }
                    else if (posUnitType.Equals("kg"))
                    {
                        value *= 0.45359237;
                    }
                    break;
            }

            return value;
        }

        /// <summary>
        /// The limit for g or "k", the limit for kg, and a third value for any other unit,
        /// including lb and an empty unit.
        /// </summary>
        private double getWeightLimit()
        {
            return (UnitType.Equals("g") || UnitType.Equals("k")) ? 30090 : UnitType.Equals("kg") ? 30.09 : 66.337;
        }

        private double geZeroLimit()
        {
            return (UnitType.Equals("g") || UnitType.Equals("k")) ? 600 : UnitType.Equals("kg") ? 0.6 : 1.322;
        }

        private double geTareLimit()
        {
            return (UnitType.Equals("g") || UnitType.Equals("k")) ? 15000 : UnitType.Equals("kg") ? 15 : 33.069;
        }

        /// <summary>
        /// Runs every 500 ms on the timer thread. It pushes the current weight, price and flags to
        /// the LCD display, including under-weight, which the other publishers omit. When developer
        /// logging is on, it also adds the latest frame's debug text through the dispatcher.
        /// </summary>
        private void WriteDataToLogs(object sender, ElapsedEventArgs e)
        {
            if (SolveNorettings.isEnableCustomerDisplay)
            {
                switch (SolveNorettings.CustomerDisplayType)
                {
                    case string displayType when displayType.Equals(((int)CustomerDisplay.LCD).ToString("D")):
                        _ea.GetEvent<DigitalScaleSendEvent>().Publish(new DigitalScaleInfo()
                        {
                            isOpen = true,
                            productName = Product.name,
                            productPrice = Utility.Instance.DisplayCurrencyType(ProductPrice, DisplayCurrencyType.symbol),
                            productUnit = Product.unit.name,
                            weight = WeightDiff,
                            isEditWeight = this.isEditWeight,
                            isOverWeight = this.isOverWeight,
                            isUnderWeight = this.isUnderWeight,
                            unit = UnitType,
                            total = Utility.Instance.DisplayCurrencyType(TotalPrice, DisplayCurrencyType.symbol),
                        }); ;
                        break;
                }
            }

            if (isDeveloperMode && isStartDigitalScaleLog)
            {
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Application.Current.Dispatcher.Invoke(() =>
                {
                    DigitalScaleLogs.Insert(0, new DevLog()
                    {
                        index = DigitalScaleLogs.Count + 1,
                        message = weightHexDebug,
                        text = weightTextDebug,
                        timestamp = timestamp.ToString()
                    });
                });
            }
        }

        /// <summary>
        /// Takes the first saved CCTV entry and leaves CCTVSetting unchanged when none exist; the
        /// caller does not wait for it.
        /// </summary>
        private async void UpdateCCTVSettings()
        {
            var cctvList = await SQLiteHelper.Instance.GetCCTVList();
            if (cctvList.Count == 0) return;
            CCTVSetting = cctvList[0];
        }



        /// <summary>
        /// Order matters here. Settings and Product are loaded first because setters, pricing and
        /// UpdateBarcodeFormat read them. The price is resolved next, then the serial port and
        /// CL5200 poll start and the barcode is built. A pause or edit record, if given, is
        /// restored last. Any exception is logged and shown after a short delay.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodInfo.GetCurrentMethod().Name +" "+ this.GetType().Name+"\n");
            try
            {
                _log.Information("Digital Scale Dialog Opened.\n");

                Utility.Instance.isTemporaryDisableAnimation = true;
                SolveNorettings = Utility.Instance.SolveNorettings;
                PortCOM = SolveNorettings.PortCOMDigitalScale;

                // The setter stores the same value back to SQLite because SolveNorettings has just
                // been set.
                isAddProductToOrderAuto = SolveNorettings.isAddProductToOrderAuto;

                ShopSetting = _realmManager.GetShopSetting();

                if (parameters.ContainsKey("Product"))
                {
                    Product = parameters.GetValue<Product>("Product");
                }

                if (parameters.ContainsKey("PackageBalance"))
                {
                    PackageBalance = parameters.GetValue<UserPackageBalancesData>("PackageBalance");
                }

                if (parameters.ContainsKey("isShopBuyMode"))
                {
                    isShopBuyMode = parameters.GetValue<bool>("isShopBuyMode");
                }

                if (parameters.ContainsKey("Member"))
                {
                    Member = parameters.GetValue<Member>("Member");
                }

                if (parameters.ContainsKey("StaffList"))
                {
                    StaffList = parameters.GetValue<List<Staff>>("StaffList");
                }

                UpdateCCTVSettings();

                Permission = PermissionHelper.Instance.permission;

                // In shop-buy mode the vendor price is used when positive, otherwise the cost;
                // member and relation pricing are not consulted.
                if (isShopBuyMode)
                {
                    ProductPrice = Product.vendor_product_price > 0 ? Product.vendor_product_price : Product.cost;
                }
                else
                {
                    if (parameters.ContainsKey("RelationPriceParentDict"))
                    {
                        RelationPriceParentDict = parameters.GetValue<Dictionary<string, string>>("RelationPriceParentDict");
                        RelationPriceDict = parameters.GetValue<Dictionary<string, List<RelationPriceProduct>>>("RelationPriceDict");
                    }

                    // Stock is set to 0 while the price is resolved, and the finally block
                    // restores the original stock even if a price call throws.
                    var priceQty = Product.stock;
                    try
                    {
                        Product.stock = 0;

                        var price = ShopHelper.Instance.GetProductPrice(Product, Member,
                            new List<Product>(),
                            SolveNorettings.OrderPriceRoundingRule,
                            SolveNorettings.OrderPriceRoundingRuleValue,
                            RelationPriceParentDict,
                            RelationPriceDict);

                        ProductPrice = ShopHelper.Instance.GetProductPriceIncludeDiscount(price, Product,
                            SolveNorettings.OrderPriceRoundingRule,
                            SolveNorettings.OrderPriceRoundingRuleValue).ToDouble();
                    }
                    finally
                    {
                        Product.stock = priceQty;
                    }

                }

                // "Nothing" leaves the POS unit empty, so the first scale frame with unit bytes
                // decides it.
                UnitType = SolveNorettings.POSUnitTypeDigitalScale.Equals("Nothing") ? "" : SolveNorettings.POSUnitTypeDigitalScale;
                isEnableZeroAndTare = SolveNorettings.isEnableZeroAndTare;
                // ReadSerialPort is async void and not awaited, so the code below runs while the
                // port is still being opened.
                ReadSerialPort();

                if (SolveNorettings.DigitalScaleModeType.Equals("DigitalScale") && SolveNorettings.DigitalScaleModel.Equals("CAS CL5200"))
                {
                    DispatcherTimerCL5200();
                }

                UpdateBarcodeFormat();

                // Restores a paused weighing. The DeductWeight setter runs UpdateWeightDiff before
                // the unit index and weights are restored, so it is called again at the end with
                // the final values. Both boxes are locked so live readings cannot overwrite the
                // restored weights.
                if (parameters.ContainsKey("WeightingPause"))
                {
                    var weighting = parameters.GetValue<TruckWeightingPause>("WeightingPause");
                    PauseId = weighting.id;
                    DriverName = weighting.driverName;
                    RegistrationPlate = weighting.vehicleRegisteredNumber;
                    DeductWeight = weighting.weightDeduct.ToString();
                    // The stored type text must be numeric; int.Parse throws otherwise, and the
                    // outer catch shows the error.
                    DeductUnitIndex = int.Parse(weighting.weightDeductType);
                    WeightBefore = weighting.weightIn;
                    WeightAfter = weighting.weightOut;

                    UpdateTimeBefore(DateTimeOffset.Parse(weighting.weightInAt).ToUnixTimeMilliseconds());
                    UpdateTimeAfter(DateTimeOffset.Parse(weighting.weightOutAt).ToUnixTimeMilliseconds());

                    isLockedBefore = true;
                    isLockedAfter = true;

                    UpdateWeightDiff();

                    var totalPrice = ProductPrice.Multiply(WeightDiff);
                    TotalPrice = totalPrice.ToDouble();
                }

                // Restores an order line being edited, following the same steps as a pause but
                // reading from the WeightInfo fields.
                if (parameters.ContainsKey("WeightingEdit"))
                {
                    var weighting = parameters.GetValue<WeightInfo>("WeightingEdit");
                    DriverName = weighting.driver_detail.name;
                    RegistrationPlate = weighting.driver_detail.vehicle_registration_number;
                    DeductWeight = weighting.weight_deduction.ToString();
                    DeductUnitIndex = weighting.weight_deduction_type;
                    WeightBefore = weighting.weight_in;
                    WeightAfter = weighting.weight_out;

                    UpdateTimeBefore(DateTimeOffset.Parse(weighting.weight_in_at).ToUnixTimeMilliseconds());
                    UpdateTimeAfter(DateTimeOffset.Parse(weighting.weight_out_at).ToUnixTimeMilliseconds());

                    isLockedBefore = true;
                    isLockedAfter = true;

                    UpdateWeightDiff();

                    var totalPrice = ProductPrice.Multiply(WeightDiff);
                    TotalPrice = totalPrice.ToDouble();
                }

                
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                // The short delay lets the dialog finish opening before the alert is shown in its
                // host.
                await Task.Delay(300);
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DIGITAL_SCALE_TRUCK_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Tells the LCD display to close, detaches the serial handler in DigitalScale mode, marks
        /// the dialog disconnected and stops the log/display timer and the CL5200 poll timer.
        /// </summary>
        public void OnDialogClosed()
        {
            if (SolveNorettings.isEnableCustomerDisplay)
            {
                switch (SolveNorettings.CustomerDisplayType)
                {
                    case string displayType when displayType.Equals(((int)CustomerDisplay.LCD).ToString("D")):
                        _ea.GetEvent<DigitalScaleSendEvent>().Publish(new DigitalScaleInfo()
                        {
                            isOpen = false
                        }); ;
                        break;
                }
            }


            if (Utility.Instance.SerialPortStream != null && SolveNorettings.DigitalScaleModeType.Equals("DigitalScale"))
                Utility.Instance.SerialPortStream.DataReceived -= new EventHandler<SerialDataReceivedEventArgs>(SerialPort_DataReceived);
            isConnected = false;
            _writeTimer?.Stop();
            timer?.Stop();
            _log.Information("Digital Scale Dialog Closed.\n");
        }

        private void OnTimerConnectedTick(object s, EventArgs e)
        {
            isConnected = isReceiveData;
        }

    }
}
