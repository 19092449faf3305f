/*
 * Runs the weighing dialog that reads live weights from the shared serial port, prices them and
 * hands the result back to the order screen. OnDialogOpened loads settings, product and price,
 * then opens the port and attaches SerialPort_DataReceived. Each frame is parsed per the
 * configured scale model into a gross weight; SetGrossWeight applies the optional deduction to get
 * the net Weight, which drives TotalPrice, the EAN-13 barcode, stability, beeps and auto-add. The
 * serial handler and the 500 ms log timer run off the UI thread and hop to the dispatcher for
 * UI-bound work, sharing Utility.Instance.SerialPortStream and SolveNorettings with the rest of
 * the app. OnDialogClosed detaches the handler and stops the timers.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.DatabaseServices;
using solbeto.EDCLib.Helper;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using PelteVo;
using PelteVo.Services;
using solbeto.LabelPrinter;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using RJCP.IO.Ports;
using Realms;
using Serilog;
using Serilog.Core;
using Serilog.Exceptions;
using Serilog.Exceptions.Core;
using Serilog.Formatting.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    /// <summary>
    /// The dialog ends through RequestClose: ButtonResult.OK with "TYPE" and price or weight
    /// parameters when a product is added, or Cancel when the auto-close after removing the item
    /// fires.
    /// </summary>
    public class DigitalScaleViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Passed as the host to every alert raised here, so messages appear inside this dialog
        /// rather than the main window.
        /// </summary>
        private const string DIGITAL_SCALE_DIALOG_HOST = "DigitalScaleDialogHost";
        private readonly IEventAggregator _ea;
        private readonly IDialogService _dialogService;
        private readonly RealmManager _realmManager;
        /// <summary>
        /// timer polls one scale model that must be asked for each reading, and timerConnected
        /// mirrors data arrival into isConnected. The beep timers and autoCloseDT serve only as
        /// targets for the Debounce extension.
        /// </summary>
        private DispatcherTimer timer;
        private DispatcherTimer timerConnected;
        private DispatcherTimer beepCustomDT;
        private DispatcherTimer beepStandardDT;
        private DispatcherTimer autoCloseDT;
        /// <summary>
        /// Set in OnDialogClosed and read by work that can finish after the close: the auto-close
        /// callback and the AI camera start, which releases the camera again if it sees this flag.
        /// </summary>
        private bool _isDialogClosed = false;
        /// <summary>
        /// True only while this view model started the AI camera stream, so
        /// StopAITrainingCameraStream never stops a stream that some other screen owns.
        /// </summary>
        private bool _aiStreamStartedForTraining = false;
        private bool _isEnableAutoCloseDigitalScale = true;
        /// <summary>
        /// Example: the weight drops from 1.25 to 0 and stays there for 800 ms, then the dialog
        /// closes itself. A reading above 0 within that window cancels the close.
        /// </summary>
        private const int AUTO_CLOSE_ON_REMOVED_DELAY_MS = 800;

        private Logger _log;
        private Logger _logError;
        /// <summary>
        /// System.Timers timer, so its Elapsed handler runs on a thread-pool thread. ReadSerialPort
        /// creates it once per view model and OnDialogClosed stops it.
        /// </summary>
        private System.Timers.Timer _writeTimer;

        private bool _isLoading = false;
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public string Title { get { return "www.oblarex.example"; } }

        private string _barcode;
        private Product _product;
        public Product Product
        {
            get { return _product; }
            set { SetProperty(ref _product, value); }
        }

        private bool _isShopBuyMode = false;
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

        private double _weight;
        public double Weight
        {
            get { return _weight; }
            // Every net weight change, from the serial stream, the numpad or a deduction, passes
            // through here, so this is the single point where the auto-close check is run.
            set
            {
                // Captured before SetProperty overwrites the field, so the check can tell a drop
                // from positive to zero apart from repeated zero readings.
                double previousWeight = _weight;
                SetProperty(ref _weight, value);
                CheckAutoCloseOnProductRemoved(previousWeight, value);
            }
        }

        // Weight deduction: _deduction is the operator's reduction (null = none);
        // GrossWeight is the raw scale weight while Weight is the net value.
        private double _grossWeight;
        /// <summary>
        /// Raw reading from the scale or numpad before any deduction. GrossWeightText is computed
        /// from it, so its change is raised here by hand.
        /// </summary>
        public double GrossWeight
        {
            get { return _grossWeight; }
            set
            {
                SetProperty(ref _grossWeight, value);
                RaisePropertyChanged(nameof(GrossWeightText));
            }
        }

        /// <summary>
        /// A unit parsed from the frame or set in the settings wins. Otherwise the product's own
        /// unit name is used, and "" when the product or its unit is null.
        /// </summary>
        private string DisplayUnitName
        {
            get
            {
                if (!string.IsNullOrEmpty(UnitType))
                {
                    return UnitType;
                }
                return Product?.unit?.name ?? "";
            }
        }

        /// <summary>
        /// Example: GrossWeight 1.23456 with unit "kg" shows "1.235 kg"; 2.0 shows "2 kg", because
        /// the format drops trailing zeros.
        /// </summary>
        public string GrossWeightText
        {
            get { return $"{GrossWeight:0.###} {DisplayUnitName}"; }
        }

        public bool HasDeduction
        {
            get { return _deduction != null; }
        }

        /// <summary>
        /// Has no backing field, so the isEditWeight setter and ApplyDeduction raise its change by
        /// hand. It is what the customer display receives as isEditWeight.
        /// </summary>
        public bool isWeightModified
        {
            get { return isEditWeight || HasDeduction; }
        }

        /// <summary>
        /// Uses the translated reason label, while BuildWeightAdjustment sends the raw reason code.
        /// This text goes out as the order's WeightDeductionNote.
        /// </summary>
        public string DeductionSummary
        {
            get
            {
                // _deduction is read once into a local so that a swap from the UI thread in the
                // middle of the getter cannot mix fields from two deductions.
                var state = _deduction;
                if (state == null)
                {
                    return "";
                }
                return Helper.WeightDeductionCalculator.Describe(
                    new[] { ToEntry(state, true) },
                    DisplayUnitName,
                    StringExtenstions.Translate("WDeductPrefix"));
            }
        }

        /// <summary>
        /// One operator deduction. The whole object is replaced, never edited in place, which is
        /// why readers can safely take a single snapshot of the reference.
        /// </summary>
        private sealed class DeductionState
        {
            public double Value;
            public int Unit;
            public string ReasonCode;
            public string Note;
        }

        /// <summary>
        /// Volatile because the UI thread writes it while the serial DataReceived thread reads it
        /// in ComputeNetWeight. Null means no deduction is applied.
        /// </summary>
        private volatile DeductionState _deduction = null;

        // While the deduction dialog is open, the serial stream must not auto-add.
        private volatile bool _suppressAutoAdd = false;
        /// <summary>
        /// Lets SetGrossWeight and ApplyDeduction leave _suppressAutoAdd set while the dialog is
        /// up, even if the scale reads zero in the meantime.
        /// </summary>
        private volatile bool _isDeductionDialogOpen = false;

        private static string ReasonLabel(string code)
        {
            return WeightDeductionDialogViewModel.LabelOf(code);
        }

        /// <summary>
        /// withLabel picks the display label for summaries. Without it the raw reason code goes to
        /// the validation and net-weight calculator.
        /// </summary>
        private static Helper.WeightDeductionEntry ToEntry(DeductionState state, bool withLabel)
        {
            return new Helper.WeightDeductionEntry(
                state.Value,
                state.Unit,
                withLabel ? ReasonLabel(state.ReasonCode) : state.ReasonCode,
                state.Note);
        }

        /// <summary>
        /// Without a deduction, or for a zero or negative gross, the gross passes straight through.
        /// Otherwise the calculator first validates the deduction against this gross and then
        /// computes the net.
        /// </summary>
        private double ComputeNetWeight(double gross)
        {
            var state = _deduction;
            if (state == null || gross <= 0)
            {
                return gross;
            }
            var entries = new[]
            {
                ToEntry(state, false)
            };
            // A deduction that no longer fits the current gross, for example after the load on the
            // scale shrank, turns the net into 0 instead of a negative or nonsensical value.
            if (!Helper.WeightDeductionCalculator.IsValid(gross, entries))
            {
                return 0;
            }
            return Helper.WeightDeductionCalculator.Net(gross, entries);
        }

        /// <summary>
        /// Single entry point for every new gross reading, used by both serial parsing paths and
        /// the numpad. It updates GrossWeight before deriving Weight, since ComputeNetWeight and
        /// ApplyDeduction read GrossWeight.
        /// </summary>
        private void SetGrossWeight(double gross)
        {
            GrossWeight = gross;
            if (gross <= 0)
            {
                // Nothing on the scale: the deduction is dropped; auto-add is
                // re-armed only while no deduction dialog is open.
                if (!_isDeductionDialogOpen) { _suppressAutoAdd = false; }
                if (_deduction != null)
                {
                    // ApplyDeduction(null) recomputes Weight from the GrossWeight just set, so
                    // returning here only skips a second identical computation.
                    ApplyDeduction(null);
                    return;
                }
            }
            Weight = ComputeNetWeight(gross);
        }

        /// <summary>
        /// Becomes true after the serial handler sees the same reading repeatedly. Zero and tare
        /// are refused while it is false, and the overweight checks run only while it is true.
        /// </summary>
        private bool _isStable;
        public bool isStable
        {
            get { return _isStable; }
            set { SetProperty(ref _isStable, value); }
        }

        private bool _isBlink;
        public bool isBlink
        {
            get { return _isBlink; }
            set { SetProperty(ref _isBlink, value); }
        }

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
        /// Counts the beeps for the current stable weight. The handler beeps while it is below 3
        /// and resets it when the weight changes or reaches zero.
        /// </summary>
        private int _countSoundBeep = 0;
        public int countSoundBeep
        {
            get { return _countSoundBeep; }
            set { SetProperty(ref _countSoundBeep, value); }
        }

        /// <summary>
        /// Last reading seen by the serial handler. Comparing each new reading with it drives
        /// countSameResult and the stability detection.
        /// </summary>
        private double _cacheResult = 0;
        public double cacheWeight
        {
            get { return _cacheResult; }
            set { SetProperty(ref _cacheResult, value); }
        }

        private int counterError = -1;

        public int CounterError
        {
            get { return counterError; }
            set { SetProperty(ref counterError, value); }
        }

        /// <summary>
        /// Number of consecutive frames equal to cacheWeight after the first one. A value above 5
        /// marks the weight as stable.
        /// </summary>
        private int countSameResult = 0;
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


        private bool _isStartDigitalScaleLog = false;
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

        private int _lastKeystroke;
        private int countEnableDevMode = 0;

        private bool _isDeveloperMode = false;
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

        private ObservableCollection<DevLog> _digitalScaleLogs;
        public ObservableCollection<DevLog> DigitalScaleLogs
        {
            get { return _digitalScaleLogs; }
            set { SetProperty(ref _digitalScaleLogs, value); }
        }

        /// <summary>
        /// Relation-price lookups passed to ShopHelper when pricing. In sell mode they are replaced
        /// by dialog parameters when "RelationPriceParentDict" is supplied; otherwise they stay
        /// empty.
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

        #region Commands

        /// <summary>
        /// Each command below is created lazily on first access and cached, so bindings always see
        /// the same instance.
        /// </summary>
        private DelegateCommand _printBarcodeStickerCommand;
        public DelegateCommand PrintBarcodeStickerCommand =>
            _printBarcodeStickerCommand ?? (_printBarcodeStickerCommand = new DelegateCommand(OnPrintBarcodeSticker));

        private DelegateCommand _addWeightByNumpadCommand;
        public DelegateCommand AddWeightByNumpadCommand =>
            _addWeightByNumpadCommand ?? (_addWeightByNumpadCommand = new DelegateCommand(OnAddWeightByNumpad));

        private DelegateCommand _addProductToOrderCommand;
        public DelegateCommand AddProductToOrderCommand =>
            _addProductToOrderCommand ?? (_addProductToOrderCommand = new DelegateCommand(OnAddProductToOrder));

        private DelegateCommand _addProductToOrderWithDigitalScaleCommand;
        public DelegateCommand AddProductToOrderWithDigitalScaleCommand =>
            _addProductToOrderWithDigitalScaleCommand ?? (_addProductToOrderWithDigitalScaleCommand = new DelegateCommand(OnAddProductToOrderWithDigitalScale));

        private DelegateCommand _toggleAddProductToOrderAutoCommand;
        public DelegateCommand ToggleAddProductToOrderAutoCommand =>
            _toggleAddProductToOrderAutoCommand ?? (_toggleAddProductToOrderAutoCommand = new DelegateCommand(OnToggleAddProductToOrderAuto));

        private DelegateCommand _enableDeveloperModeCommand;
        public DelegateCommand EnableDeveloperModeCommand =>
            _enableDeveloperModeCommand ?? (_enableDeveloperModeCommand = new DelegateCommand(OnEnableDeveloperMode));

        private DelegateCommand _clearDigitalScaleLogCommand;
        public DelegateCommand ClearDigitalScaleLogCommand =>
            _clearDigitalScaleLogCommand ?? (_clearDigitalScaleLogCommand = new DelegateCommand(OnClearDigitalScaleLog));

        private DelegateCommand _changeValueUpdatePriceProductCommand;
        public DelegateCommand ChangeValueUpdatePriceProductCommand =>
            _changeValueUpdatePriceProductCommand ?? (_changeValueUpdatePriceProductCommand = new DelegateCommand(OnChangeValueUpdatePriceProduct));

        private DelegateCommand _undoProductPriceCommand;
        public DelegateCommand UndoProductPriceCommand =>
            _undoProductPriceCommand ?? (_undoProductPriceCommand = new DelegateCommand(OnUndoProductPrice));

        private DelegateCommand _toggleStartDigitalScaleLogCommand;
        public DelegateCommand ToggleStartDigitalScaleLogCommand =>
            _toggleStartDigitalScaleLogCommand ?? (_toggleStartDigitalScaleLogCommand = new DelegateCommand(OnToggleStartDigitalScaleLog));

        private DelegateCommand<DevLog> _copyToClipboardCommand;
        public DelegateCommand<DevLog> CopyToClipboardCommand =>
            _copyToClipboardCommand ?? (_copyToClipboardCommand = new DelegateCommand<DevLog>(OnCopyToClipboardCommand));

        private DelegateCommand _setZeroCommand;
        public DelegateCommand SetZeroCommand =>
            _setZeroCommand ?? (_setZeroCommand = new DelegateCommand(OnSetZero));

        private DelegateCommand _setTareCommand;
        public DelegateCommand SetTareCommand =>
            _setTareCommand ?? (_setTareCommand = new DelegateCommand(OnSetTare));

        private DelegateCommand _reConnectedCommand;
        public DelegateCommand ReConnectedCommand =>
            _reConnectedCommand ?? (_reConnectedCommand = new DelegateCommand(OnReConnected));

        #endregion

        /// <summary>
        /// Reopens the shared port only in "DigitalScale" mode. A port that is open is closed
        /// first, so the reopen starts from a fresh connection.
        /// </summary>
        private void OnReConnected()
        {
            try
            {
                if (!SolveNorettings.DigitalScaleModeType.Equals("DigitalScale"))
                {
                    return;
                }

                if (Utility.Instance.SerialPortStream != null && Utility.Instance.SerialPortStream.IsOpen)
                {
                    Utility.Instance.SerialPortStream.Close();
                }

                // Runs only when the stream exists, so with no stream configured nothing is
                // reopened or subscribed.
                if (Utility.Instance.SerialPortStream != null && !Utility.Instance.SerialPortStream.IsOpen)
                {
                    Utility.Instance.SerialPortStream.Open();

                    _log.Information($"Digital Scale Dialog DataReceived Start...");
                    // Removing first makes the subscription idempotent, because removing a handler
                    // that is not attached does nothing; repeated reconnects never deliver a frame
                    // twice.
                    Utility.Instance.SerialPortStream.DataReceived -= new EventHandler<SerialDataReceivedEventArgs>(SerialPort_DataReceived);
                    Utility.Instance.SerialPortStream.DataReceived += new EventHandler<SerialDataReceivedEventArgs>(SerialPort_DataReceived);
                }
            }
            catch (Exception ex)
            {
                _log.Information($"Digital Scale Dialog DataReceived Error => msg: {ex.Message}");
                _logError.Error(ex, ex.Message);
                isConnected = false;
                HideLoading();
                // A message about the serial port state gets a hint to unplug and replug the scale
                // cable; any other error shows its raw message.
                if (ex.Message.Contains("serial port state"))
                {
                    Utility.Instance.ShowAlertDialogWithForegroundAsync("เชื่อมต่อเครื่องชั่งไม่สำเร็จ",
                    "กรุณาถอดสายเครื่องชั่งออกจากคอมพิวเตอร์ และเสียบใหม่อีกครั้ง", "", DIGITAL_SCALE_DIALOG_HOST);
                }
                else
                {
                    Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", DIGITAL_SCALE_DIALOG_HOST);
                }

            }
        }

        private DelegateCommand _aiTrainingCommand;
        public DelegateCommand AITrainingCommand =>
            _aiTrainingCommand ?? (_aiTrainingCommand = new DelegateCommand(OnAITraining));

        private ImageClassifierSetting _classifierSetting;
        public ImageClassifierSetting ClassifierSetting
        {
            get => _classifierSetting;
            set
            {
                SetProperty(ref _classifierSetting, value);
                RaisePropertyChanged(nameof(isAIClassifierEnabled));
            }
        }

        /// <summary>
        /// Derived from ClassifierSetting, so the ClassifierSetting setter raises its change.
        /// </summary>
        public bool isAIClassifierEnabled =>
            ClassifierSetting != null && ClassifierSetting.isEnable;

        /// <summary>
        /// Fire-and-forget: the task is discarded, and RunAITrainingAsync passes _logError to the
        /// runner for error logging.
        /// </summary>
        private void OnAITraining()
        {
            var _ = RunAITrainingAsync();
        }

        private async Task RunAITrainingAsync()
        {
            // Training does nothing unless a classifier setting is loaded and enabled.
            if (!isAIClassifierEnabled)
            {
                return;
            }

            // The runner calls back into EnsureAICameraReadyAsync to prepare the camera and into
            // ShowAITrainingMessage for feedback. The message type argument is ignored here.
            await AITrainingRunner.RunAsync(
                Product,
                DIGITAL_SCALE_DIALOG_HOST,
                (message, type) => ShowAITrainingMessage(message),
                EnsureAICameraReadyAsync,
                null,
                _logError);
        }

        private void ShowAITrainingMessage(string message)
        {
            Utility.Instance.ShowAlertDialogAsync(
                StringExtenstions.Translate("AITraining"),
                message,
                "",
                DIGITAL_SCALE_DIALOG_HOST);
        }

        /// <summary>
        /// Creates the recognition engine on a worker thread if none exists, then starts a
        /// detection stream only when the engine is not already predicting.
        /// </summary>
        private async Task EnsureAICameraReadyAsync()
        {
            int cameraId = AITrainingRunner.ResolveCameraId(ClassifierSetting);
            if (ImageRecognitionEngine.Instance == null)
            {
                await Task.Run(() => ImageRecognitionEngine.Initialize(_ea));
            }

            var engine = ImageRecognitionEngine.Instance;
            if (engine != null && !engine.IsStreamPredicting())
            {
                engine.StartDetection(cameraId, 3);
                _aiStreamStartedForTraining = true;
                // The dialog may have closed while the engine was initializing. In that case the
                // stream just started is released at once instead of being left running.
                if (_isDialogClosed)
                {
                    StopAITrainingCameraStream();
                }
            }
        }

        /// <summary>
        /// Clears the flag before touching the engine, so a second call or a failed stop never
        /// tries to release the camera twice. Errors from the release are logged, not rethrown.
        /// </summary>
        private void StopAITrainingCameraStream()
        {
            if (!_aiStreamStartedForTraining)
            {
                return;
            }

            _aiStreamStartedForTraining = false;
            var engine = ImageRecognitionEngine.Instance;
            if (engine == null)
            {
                return;
            }

            try
            {
                engine.StopStreamAndReleaseCamera();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }
        /// <summary>
        /// Builds the timers and loggers. Settings, product and port work wait for OnDialogOpened,
        /// because the dialog parameters are not available yet.
        /// </summary>
        public DigitalScaleViewModel(IEventAggregator ea, IDialogService dialogService, IShopsRepository repository)
        {
            beepCustomDT = new DispatcherTimer();
            beepStandardDT = new DispatcherTimer();
            autoCloseDT = new DispatcherTimer();

            var datetime = DateTime.Now;
            _lastKeystroke = datetime.Millisecond;

            // Starts as connected, so the indicator does not show a disconnect before the first
            // one-second check.
            _isConnected = true;
            _ea = ea;
            _dialogService = dialogService;
            _realmManager = new RealmManager();

            DigitalScaleLogs = new ObservableCollection<DevLog>();
            string logFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBLAREX\\Logs");
            // General log under the local application data folder, rolling at a 1 GiB file size
            // and keeping 14 files.
            _log = new LoggerConfiguration()
                .WriteTo.File(path: Path.Combine(logFolderPath, "log.txt"), rollOnFileSizeLimit: true, fileSizeLimitBytes: 1073741824, retainedFileCountLimit: 14)
                .CreateLogger();

            // Error log written as JSON with destructured exception details, one event per entry,
            // Error level and above only, keeping 7 files.
            _logError = new LoggerConfiguration().Enrich.WithExceptionDetails(
                            new DestructuringOptionsBuilder().WithDefaultDestructurers())
                        .WriteTo.File(new JsonFormatter(closingDelimiter: "\n\n"), Path.Combine(logFolderPath, "error.txt"),
                            Serilog.Events.LogEventLevel.Error, 1073741824, retainedFileCountLimit: 7).CreateLogger();

            RelationPriceParentDict = new Dictionary<string, string>();
            RelationPriceDict = new Dictionary<string, List<RelationPriceProduct>>();

            // Once a second, isConnected is set from isReceiveData, which the serial handler sets
            // to true on each frame.
            timerConnected = new DispatcherTimer(TimeSpan.FromSeconds(1),
                    DispatcherPriority.Background,
                    (s, e) =>
                    {
                        isConnected = isReceiveData;
                    }, Dispatcher.CurrentDispatcher);
            timerConnected.IsEnabled = true;
        }

        /// <summary>
        /// Sends the configured zero command to the scale. The weight must be stable and below the
        /// zero limit for the current unit, and a command must be set; otherwise an alert is shown
        /// and nothing is written.
        /// </summary>
        private void OnSetZero()
        {
            try
            {
                if (!isStable)
                {
                    Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "น้ำหนักไม่คงที่ ไม่สามารถกำหนด Zero ได้", "", DIGITAL_SCALE_DIALOG_HOST);
                    return;
                }

                // The limit depends on UnitType through geZeroLimit: grams, kilograms or the
                // fallback value for any other unit.
                double zeroLimit = geZeroLimit();

                if (Weight >= zeroLimit)
                {
                    Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "น้ำหนักสิ่งของเกิน 600 กรัม ไม่สามารถกำหนด Zero ได้", "", DIGITAL_SCALE_DIALOG_HOST);
                    return;
                }

                if (Utility.Instance.SerialPortStream != null &&
                    Utility.Instance.SerialPortStream.IsOpen &&
                    !string.IsNullOrWhiteSpace(SolveNorettings.ZeroCustomCommandDigitalScale))
                {
                    // The setting holds the command as a hex string, and EDCHelper turns it into
                    // the raw bytes written to the port.
                    byte[] bytes = EDCHelper.Instance.HexStringToByteArray(SolveNorettings.ZeroCustomCommandDigitalScale);
                    Utility.Instance.SerialPortStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "กรุณากำหนด Zero Command ที่หน้าตั้งค่าเครื่องชั่งให้เรียบร้อย", "", DIGITAL_SCALE_DIALOG_HOST);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", DIGITAL_SCALE_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Same flow as OnSetZero, but it checks against geTareLimit and sends the tare command
        /// from the settings.
        /// </summary>
        private void OnSetTare()
        {
            try
            {
                if (!isStable)
                {
                    Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "น้ำหนักไม่คงที่ ไม่สามารถกำหนด Tare ได้", "", DIGITAL_SCALE_DIALOG_HOST);
                    return;
                }

                double tareLimit = geTareLimit();

                if (Weight >= tareLimit)
                {
                    Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "น้ำหนักสิ่งของเกิน 15.0 kg ไม่สามารถกำหนด Tare ได้", "", DIGITAL_SCALE_DIALOG_HOST);
                    return;
                }

                if (Utility.Instance.SerialPortStream != null &&
                    Utility.Instance.SerialPortStream.IsOpen &&
                    !string.IsNullOrWhiteSpace(SolveNorettings.TareCustomCommandDigitalScale))
                {
                    byte[] bytes = EDCHelper.Instance.HexStringToByteArray(SolveNorettings.TareCustomCommandDigitalScale);
                    Utility.Instance.SerialPortStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "กรุณากำหนด Tare Command ที่หน้าตั้งค่าเครื่องชั่งให้เรียบร้อย", "", DIGITAL_SCALE_DIALOG_HOST);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", DIGITAL_SCALE_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Copies one developer log row's message so it can be pasted elsewhere.
        /// </summary>
        private void OnCopyToClipboardCommand(DevLog log)
        {
            Clipboard.SetText(log.message);
            MessageBox.Show("คัดลอกข้อความสำเร็จ!");
        }

        private void OnToggleStartDigitalScaleLog()
        {
            isStartDigitalScaleLog = !isStartDigitalScaleLog;
        }

        /// <summary>
        /// Five calls, each within 250 ms of the one before, turn on developer mode and start
        /// logging. Example: taps at 0, 200, 400, 600 and 800 ms count 1 to 5 and enable it; a 300
        /// ms gap resets the count so that tap counts as 1.
        /// </summary>
        private void OnEnableDeveloperMode()
        {
            var timeInterval = Environment.TickCount - _lastKeystroke;

            if (timeInterval > 250)
            {
                countEnableDevMode = 0;
            }

            countEnableDevMode++;
            if (countEnableDevMode == 5)
            {
                isStartDigitalScaleLog = true;
                isDeveloperMode = true;
                countEnableDevMode = 0;
            }

            _lastKeystroke = Environment.TickCount;
        }

        /// <summary>
        /// No staff with a PIN for this permission means the action is allowed. Staff who already
        /// have the access flag also pass without a prompt; otherwise the PIN dialog decides.
        /// </summary>
        private bool VerifyPinCode(bool access, List<Staff> selectedStaffList, string key)
        {

            if (selectedStaffList.Count == 0)
            {
                return true;
            }
            var isVerify = access;
            if (!access)
            {
                var param = new DialogParameters
                {
                    { "StaffList", selectedStaffList },
                            { "PermissionKey", key }
                };
                // isVerify is read right after ShowDialogSafe returns, so the PIN result only
                // counts when the callback has run by then.
                _dialogService.ShowDialogSafe("VerifyPinCodeView", param, r =>
                {
                    isVerify = r.Result == ButtonResult.OK;
                });
            }
            return isVerify;
        }

        private bool _isUpdatePrice = false;
        public bool isUpdatePrice
        {
            get { return _isUpdatePrice; }
            set { SetProperty(ref _isUpdatePrice, value); }
        }

        /// <summary>
        /// Price before a manual edit. OnUndoProductPrice restores it, and it goes back with the
        /// order as "OldPrice".
        /// </summary>
        private double _oldPrice;
        public double OldPrice
        {
            get { return _oldPrice; }
            set { SetProperty(ref _oldPrice, value); }
        }

        /// <summary>
        /// The frame's unit before conversion. The tare value is converted from this unit to
        /// UnitType the same way as the weight.
        /// </summary>
        private string _originalUnitType;
        public string OriginalUnitType
        {
            get { return _originalUnitType; }
            set { SetProperty(ref _originalUnitType, value); }
        }

        /// <summary>
        /// Unit shown to staff and used to pick the zero, tare and weight limits. OnDialogOpened
        /// sets it to "" when the settings say "Nothing", and the frame parser may overwrite it.
        /// </summary>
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

        private bool _isConnected;
        public bool isConnected
        {
            get { return _isConnected; }
            set { SetProperty(ref _isConnected, value); }
        }

        // Manual key-in flag: set when the weight was typed on the numpad.
        private bool _isEditWeight;
        public bool isEditWeight
        {
            get { return _isEditWeight; }
            set
            {
                SetProperty(ref _isEditWeight, value);
                RaisePropertyChanged(nameof(isWeightModified));
            }
        }

        private bool _isReceiveData;
        public bool isReceiveData
        {
            get { return _isReceiveData; }
            set { SetProperty(ref _isReceiveData, value); }
        }

        /// <summary>
        /// Opens the numpad seeded with the current price. On OK it stores the old price, applies
        /// rounding if the product uses it, writes the new price into the product, recomputes the
        /// total and barcode, and updates the customer display.
        /// </summary>
        private void OpenNumpadForChangeValueUpdatePriceProduct(Product product)
        {
            var paramNumpad = new DialogParameters();
            paramNumpad.Add("Title", "ราคาขายต่อหน่วย");
            paramNumpad.Add("ValueNumpad", product.price);
            paramNumpad.Add("NumpadType", NumpadType.UpdatePrice);

            _dialogService.ShowDialogSafe("NumpadView", paramNumpad, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var amount = r.Parameters.GetValue<double>("ValueNumpad");
                    isUpdatePrice = true;
                    // Must be captured before product.price is overwritten below, or undo would
                    // restore the new price.
                    OldPrice = product.price;
                    // Example: when the product has enable_rounding, a typed 12.37 is passed
                    // through the shop's order rounding rule and value; without it, 12.37 is
                    // stored as is.
                    var unitPrice = product.enable_rounding ? Utility.Instance.AdjustRoundingNumber(amount, SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue) : amount;
                    ProductPrice = unitPrice;
                    product.special_price = unitPrice;
                    product.price = unitPrice;
                    // Total is the new unit price times the current net Weight, so a deduction
                    // already in effect stays reflected in the total.
                    var totalPrice = ProductPrice.Multiply(Weight);
                    TotalPrice = totalPrice.ToDouble();
                    UpdateBarcodeFormat();

                    // The customer display gets an update only when it is enabled and of the LCD
                    // type. The same guard and payload appear wherever the price or weight
                    // changes.
                    if (SolveNorettings.isEnableCustomerDisplay)
                    {
                        if (SolveNorettings.CustomerDisplayType?.Equals(CustomerDisplay.LCD.ToString("D")) == true)
                        {
                            _ea.GetEvent<DigitalScaleSendEvent>().Publish(new Model.DigitalScaleInfo
                            {
                                isOpen = true,
                                productName = Product.name,
                                productPrice = Utility.Instance.DisplayCurrencyType(ProductPrice, DisplayCurrencyType.symbol),
                                productUnit = Product.unit.name,
                                weight = Weight,
                                isEditWeight = isWeightModified,
                                isOverWeight = isOverWeight,
                                unit = UnitType,
                                total = Utility.Instance.DisplayCurrencyType(TotalPrice, DisplayCurrencyType.symbol)
                            });
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Rebuilds _barcode and its description from ScanBarcodeType: 0 uses the product code
        /// alone, 1 embeds TotalPrice with 2 decimals, 2 embeds the net Weight with 3 decimals. Any
        /// other type leaves both unchanged.
        /// </summary>
        private void UpdateBarcodeFormat()
        {
            int scanBarcodeType = SolveNorettings.ScanBarcodeType;
            // Falls back to the product code when the product has no barcode of its own.
            string productBarcode = string.IsNullOrWhiteSpace(Product.barcode_code) ? Product.code : Product.barcode_code;
            if (scanBarcodeType == 0) // ProductCode
            {
                _barcode = productBarcode;
                BarcodeFormat = $"บาร์โค้ด {_barcode}: รหัสสินค้าเท่านั้น {_barcode}";
            }
            else if (scanBarcodeType == 1) // PriceWeight
            {
                // Example: ProductCodeDigit 5 and TotalPrice 123.45 give payload "012345", so the
                // barcode is "2" + 5 code digits + "012345" + check digit.
                _barcode = GenerateBarcode(productBarcode, Convert.ToDecimal(TotalPrice), 2, SolveNorettings.ProductCodeDigit);

                BarcodeFormat = $"บาร์โค้ด {_barcode}: รหัสสินค้า({SolveNorettings.ProductCodeDigit}) + ราคา({11 - SolveNorettings.ProductCodeDigit})";
            }
            else if (scanBarcodeType == 2) // WeightPrice
            {
                _barcode = GenerateBarcode(productBarcode, Convert.ToDecimal(Weight), 3, SolveNorettings.ProductCodeDigit);
                BarcodeFormat = $"บาร์โค้ด \"{_barcode}\": รหัสสินค้า({SolveNorettings.ProductCodeDigit}) + น้ำหนัก({11 - SolveNorettings.ProductCodeDigit})";
            }
        }

        /// <summary>
        /// Builds a 13-digit EAN: "2", the first productCodeDigit characters of the product
        /// barcode, the payload in the remaining 11 - productCodeDigit digits, then the check
        /// digit.
        /// </summary>
        private string GenerateBarcode(string productBarcode, decimal combinedPayload, int payloadDecimalDigit, int productCodeDigit)
        {
            try
            {
                int productBarcodeDigit = productBarcode.Length;
                string productCode = productBarcode.Substring(0, productCodeDigit);
                // The 12 digits before the check digit are split as 1 prefix + productCodeDigit
                // code digits + this many payload digits.
                int priceWeightDigit = (11 - productCodeDigit);
                // Fixes the decimals, drops the point and left-pads with zeros. Example: weight
                // 1.5 with 3 decimals gives "1.500", then "1500", then "001500" for 6 digits.
                string payloadCode = combinedPayload.ToString($"F{payloadDecimalDigit}").Replace(".", "").PadLeft(priceWeightDigit, '0');

                // A payload longer than its slot keeps only its leftmost digits, so the total
                // length stays 12 before the check digit.
                if (payloadCode.Length > priceWeightDigit)
                {
                    payloadCode = payloadCode.Substring(0, priceWeightDigit);
                }
                else if (payloadCode.Length < priceWeightDigit)
                {
                    payloadCode = payloadCode.PadLeft(priceWeightDigit, '0');
                }

                string barcodeWithoutChecksum = $"2{productCode}{payloadCode}";
                int checksum = GenerateEAN13Checksum(barcodeWithoutChecksum);
                return $"{barcodeWithoutChecksum}{checksum}";
            }
            catch (Exception)
            {
                return "Error Format ";
            }
        }

        /// <summary>
        /// Generate the check digit for an EAN-13 barcode.
        /// </summary>
        /// <param name="barcode">First 12 digits of EAN-13 (without checksum).</param>
        /// <returns>The checksum digit (0–9).</returns>
        private int GenerateEAN13Checksum(string barcode)
        {
            if (barcode.Length != 12)
            {
                throw new ArgumentException("EAN-13 barcode must be exactly 12 digits before adding the checksum.");
            }

            int sum = 0;

            for (int i = 0; i < barcode.Length; i++)
            {
                int digit = barcode[i] - '0';
                if ((i + 1) % 2 == 0) // even index (1-based), Weight by 3
                {
                    sum += digit * 3;
                }
                else // odd index (1-based), Weight by 1
                {
                    sum += digit;
                }
            }

            // Example: "123456789012" gives odd positions 1+3+5+7+9+1 = 26 and even positions
            // (2+4+6+8+0+2)×3 = 66, so the sum is 92 and the check digit is (10 - 2) % 10 = 8.
            int checksum = (10 - (sum % 10)) % 10;
            return checksum;
        }

        /// <summary>
        /// The price edit passes three gates in order: permission or staff PIN, no special customer
        /// pricing in effect, and the shop setting that allows price edits.
        /// </summary>
        private void OnChangeValueUpdatePriceProduct()
        {
            var staffs = Utility.Instance.GetStaffWithPinCodePermission(StaffList, "shop_product_price_edit_access");
            var isPass = VerifyPinCode(Permission?.shop_product_price_edit_access ?? false,
                staffs, "shop_product_price_edit_access");
            if (isPass)
            {
                // Wholesale, member price level or relation pricing already sets the price, so
                // manual edits are refused while any of them applies.
                bool isNotAllowToEditProductPrice = Utility.Instance.CheckUseWholeSalePrice(Product)
                                || Utility.Instance.CheckMemberUsePriceLevel(Product)
                                || Utility.Instance.CheckMemberUseRelationPrice(Product);

                if (isNotAllowToEditProductPrice)
                {
                    Utility.Instance.ShowAlertDialogAsync("ไม่สามารถแก้ไขได้", "เนื่องจากลูกค้าได้ราคาพิเศษแล้ว", "", DIGITAL_SCALE_DIALOG_HOST);
                    return;
                }

                if (ShopSetting.update_product_price)
                {
                    OpenNumpadForChangeValueUpdatePriceProduct(Product);
                }
                else
                {
                    Utility.Instance.ShowAlertDialogAsync("แก้ไขราคาขาย", "คุณยังไม่ได้เปิดใช้งาน \"แก้ไขราคาขาย\" กรุณาเปิดใช้งานในเมนูตั้งค่า", "", DIGITAL_SCALE_DIALOG_HOST);
                }
            }
        }

        /// <summary>
        /// Puts OldPrice back into the view and all product price fields and clears the edited
        /// flags, then recomputes the total, barcode and customer display from the current Weight.
        /// </summary>
        private void OnUndoProductPrice()
        {
            ProductPrice = OldPrice;
            isUpdatePrice = false;
            Product.special_price = OldPrice;
            Product.price = OldPrice;
            Product.is_update_price_order_lines = false;
            Product.status_edited_price = false;
            var totalPrice = ProductPrice.Multiply(Weight);
            TotalPrice = totalPrice.ToDouble();
            UpdateBarcodeFormat();
            if (SolveNorettings.isEnableCustomerDisplay)
            {
                if (SolveNorettings.CustomerDisplayType?.Equals(CustomerDisplay.LCD.ToString("D")) == true)
                {
                    _ea.GetEvent<DigitalScaleSendEvent>().Publish(new Model.DigitalScaleInfo
                    {
                        isOpen = true,
                        productName = Product.name,
                        productPrice = Utility.Instance.DisplayCurrencyType(ProductPrice, DisplayCurrencyType.symbol),
                        productUnit = Product.unit.name,
                        weight = Weight,
                        isEditWeight = isWeightModified,
                        isOverWeight = isOverWeight,
                        unit = UnitType,
                        total = Utility.Instance.DisplayCurrencyType(TotalPrice, DisplayCurrencyType.symbol)
                    });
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
        /// Mirrors SolveNorettings.isAddProductToOrderAuto. When it is on, a stable positive
        /// reading adds the product and closes the dialog.
        /// </summary>
        private bool _isAddProductToOrderAuto;

        public bool isAddProductToOrderAuto
        {
            get { return _isAddProductToOrderAuto; }
            set
            {
                SetProperty(ref _isAddProductToOrderAuto, value);
                // OnDialogOpened assigns this before SolveNorettings is loaded only if the order
                // is changed. The guard skips persisting while no settings object exists.
                if (SolveNorettings != null)
                {
                    SaveStatusSettings(value);
                }
            }
        }

        /// <summary>
        /// Turning the feature on is checked against the package first. A package without it shows
        /// the upgrade dialog and resets the property to false, which runs this method again to
        /// persist false.
        /// </summary>
        private async void SaveStatusSettings(bool value)
        {
            if (value)
            {
                if (PackageBalance != null)
                {
                    if (PackageBalance.package_info.digital_scale_auto_add_product_to_cart_enable == false)
                    {
                        await Utility.Instance.ShowLimitPackageDialogAsync("กรุณาอัพเกรดแพคเกจ เพื่อใช้งานความสามารถ เพิ่มสินค้าลงตระกร้าอัตโนมัติ", "อัพเกรดแพคเกจ", DIGITAL_SCALE_DIALOG_HOST, (result) =>
                        {
                            if (result)
                            {
                                Utility.OpenUrl("https://go.oblarex.example/core/package");
                            }
                        });
                        isAddProductToOrderAuto = false;
                        return;
                    }
                }
            }
            SolveNorettings.isAddProductToOrderAuto = value;
            Utility.Instance.SolveNorettings = SolveNorettings;
            // Writes to the shared settings object and to the local database, so the choice
            // survives the next dialog.
            await SQLiteHelper.Instance.UpdateField("isAddProductToOrderAuto", value);
        }

        // Dispatcher Timer
        private void DispatcherTimerCL5200()
        {
            // Started from OnDialogOpened only for the model that needs polling. It ticks every
            // 500 ms on the dispatcher that created it, and OnDialogClosed stops it.
            timer = new DispatcherTimer(new TimeSpan(0, 0, 0, 0, 500),
                                               DispatcherPriority.Background,
                                               CL5200_Tick, Dispatcher.CurrentDispatcher);
            timer.IsEnabled = true;
        }

        //Tick
        private void CL5200_Tick(object sender, EventArgs e)
        {
            if (Utility.Instance.SerialPortStream != null && Utility.Instance.SerialPortStream.IsOpen)
            {
                // Request sent to the scale on each tick. Its answer arrives through
                // SerialPort_DataReceived and is parsed by GetValueForCL5200.
                byte[] bytes = Encoding.UTF8.GetBytes("R45F04,00\n");
                Utility.Instance.SerialPortStream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Setting the property here also starts SaveStatusSettings through its setter; this method
        /// then runs the same package check and persistence itself.
        /// </summary>
        private async void OnToggleAddProductToOrderAuto()
        {
            isAddProductToOrderAuto = !isAddProductToOrderAuto;

            if (isAddProductToOrderAuto)
            {
                if (PackageBalance != null)
                {
                    if (PackageBalance.package_info.digital_scale_auto_add_product_to_cart_enable == false)
                    {
                        await Utility.Instance.ShowLimitPackageDialogAsync("กรุณาอัพเกรดแพคเกจ เพื่อใช้งานความสามารถ เพิ่มสินค้าลงตระกร้าอัตโนมัติ", "อัพเกรดแพคเกจ", DIGITAL_SCALE_DIALOG_HOST, (result) =>
                        {
                            if (result)
                            {
                                Utility.OpenUrl("https://go.oblarex.example/core/package");
                            }
                        });
                        isAddProductToOrderAuto = false;
                        return;
                    }
                }
            }

            SolveNorettings.isAddProductToOrderAuto = isAddProductToOrderAuto;
            Utility.Instance.SolveNorettings = SolveNorettings;
            await SQLiteHelper.Instance.UpdateField("isAddProductToOrderAuto", isAddProductToOrderAuto);
        }

        /// <summary>
        /// Auto-close applies only in serial "DigitalScale" mode with the setting on and no
        /// numpad-typed weight. A drop from positive to zero or below arms the close, and any
        /// positive reading cancels it.
        /// </summary>
        private void CheckAutoCloseOnProductRemoved(double previousWeight, double currentWeight)
        {
            if (SolveNorettings == null
                || !_isEnableAutoCloseDigitalScale
                || isEditWeight
                || !"DigitalScale".Equals(SolveNorettings.DigitalScaleModeType))
            {
                return;
            }

            // Runs on the UI dispatcher because Weight is also set from the serial DataReceived
            // thread, and the close timer belongs to the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (currentWeight > 0)
                {
                    autoCloseDT.CancelDebounce();
                    return;
                }

                // A zero reading after a zero reading does not re-arm the close, so an empty scale
                // does not close the dialog by itself; only removing an item does.
                if (previousWeight <= 0)
                {
                    return;
                }

                autoCloseDT.Debounce(CloseAfterProductRemoved, TimeSpan.FromMilliseconds(AUTO_CLOSE_ON_REMOVED_DELAY_MS), false);
            });
        }

        /// <summary>
        /// Checks again after the delay: if the dialog already closed or weight returned, nothing
        /// happens. Otherwise it closes with Cancel, so no product is added.
        /// </summary>
        private void CloseAfterProductRemoved()
        {
            autoCloseDT.Stop();
            if (_isDialogClosed || Weight > 0)
            {
                return;
            }

            _log.Information($"Digital Scale Dialog auto-closed: weight returned to zero.\n");
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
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
        /// Adds without a scale weight, passing the price-edit details. In shop buy mode a weight
        /// of 1 is sent as well.
        /// </summary>
        private void OnAddProductToOrder()
        {
            var param = new DialogParameters
            {
                { "TYPE", "normal" },
                { "isUpdatePrice", isUpdatePrice },
                { "OldPrice", OldPrice },
                { "NewPrice", ProductPrice }
            };
            if (isShopBuyMode)
            {
                param.Add("Weight", 1);
            }
            // Turns animations back on; OnDialogOpened turned them off for the time the dialog is
            // open.
            Utility.Instance.isTemporaryDisableAnimation = false;
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, param));
        }

        /// <summary>
        /// Adds the net Weight with its total and price-edit details and closes the dialog. With no
        /// positive weight it shows the most specific reason instead: over weight, then negative,
        /// then the generic zero message.
        /// </summary>
        private void OnAddProductToOrderWithDigitalScale()
        {
            if (Weight > 0)
            {
                var param = new DialogParameters
                {
                    { "TYPE", "digitalScale" },
                    { "TotalPrice", TotalPrice },
                    { "Weight", Weight },
                    { "isUpdatePrice", isUpdatePrice },
                    { "OldPrice", OldPrice },
                    { "NewPrice", ProductPrice }
                };
                // Only shop buy mode sends the deduction breakdown, and only when a deduction
                // exists.
                var adjustment = isShopBuyMode ? BuildWeightAdjustment() : null;
                if (adjustment != null)
                {
                    param.Add("WeightAdjustment", adjustment);
                    param.Add("WeightDeductionNote", DeductionSummary);
                }
                Utility.Instance.isTemporaryDisableAnimation = false;
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, param));
            }
            else
            {
                var message = $"น้ำหนักต้องมากกว่า 0.0 {UnitType} ไม่สามารถเพิ่มลงตะกร้าได้";
                if (isOverWeight) message = "น้ำหนักเกินกำหนด ไม่สามารถเพิ่มลงตะกร้าได้";
                else if (isUnderWeight) message = "น้ำหนักติดลบ ไม่สามารถเพิ่มลงตะกร้าได้";
                Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), message, "", DIGITAL_SCALE_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Records gross and net weight and the single deduction item with its raw reason code, not
        /// the display label. Returns null when no deduction is set.
        /// </summary>
        private WeightAdjustment BuildWeightAdjustment()
        {
            var state = _deduction;
            if (state == null)
            {
                return null;
            }
            var adjustment = new WeightAdjustment
            {
                weight_gross = GrossWeight,
                weight_net = Weight
            };
            adjustment.deduction_items.Add(new WeightDeductionItem
            {
                value = state.Value,
                unit = state.Unit,
                reason_code = state.ReasonCode,
                note = state.Note
            });
            return adjustment;
        }

        private DelegateCommand _openWeightDeductionCommand;
        /// <summary>
        /// Can run only while GrossWeight is positive. ObservesProperty re-evaluates that each time
        /// GrossWeight changes.
        /// </summary>
        public DelegateCommand OpenWeightDeductionCommand =>
            _openWeightDeductionCommand ?? (_openWeightDeductionCommand = new DelegateCommand(OnOpenWeightDeduction,
                () => GrossWeight > 0).ObservesProperty(() => GrossWeight));

        private DelegateCommand _removeWeightDeductionCommand;
        public DelegateCommand RemoveWeightDeductionCommand =>
            _removeWeightDeductionCommand ?? (_removeWeightDeductionCommand = new DelegateCommand(
                () => ApplyDeduction(null)));

        /// <summary>
        /// Needs the weight-deduction permission and a positive gross weight. It passes the gross,
        /// the unit and any current deduction to the dialog so the operator edits rather than
        /// restarts it.
        /// </summary>
        private void OnOpenWeightDeduction()
        {
            if (!(Permission?.shop_buy_weight_deduction_access ?? false))
            {
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "คุณไม่มีสิทธิ์เข้าถึงข้อมูล", "", DIGITAL_SCALE_DIALOG_HOST);
                return;
            }
            if (GrossWeight <= 0)
            {
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("WDeductTitle"),
                    $"น้ำหนักต้องมากกว่า 0.0 {DisplayUnitName}",
                    "", DIGITAL_SCALE_DIALOG_HOST);
                return;
            }
            // Suppress auto-add while the deduction dialog is open.
            _suppressAutoAdd = true;
            var dialogParam = new DialogParameters();
            dialogParam.Add("GrossWeight", GrossWeight);
            dialogParam.Add("UnitName", DisplayUnitName);
            // Snapshot, so all four fields come from the same deduction even if it is replaced
            // meanwhile.
            var state = _deduction;
            if (state != null)
            {
                dialogParam.Add("Value", state.Value);
                dialogParam.Add("Unit", state.Unit);
                dialogParam.Add("ReasonCode", state.ReasonCode);
                dialogParam.Add("Note", state.Note);
            }
            // Set before the dialog opens so that a zero reading during the dialog cannot re-arm
            // auto-add in SetGrossWeight or ApplyDeduction.
            _isDeductionDialogOpen = true;
            _dialogService.ShowDialogSafe("WeightDeductionDialogView", dialogParam, r =>
            {
                // Cancel keeps auto-add blocked while a deduction remains, so a stable reading
                // does not add a line by itself after the operator backs out.
                _isDeductionDialogOpen = false;
                if (r.Result != ButtonResult.OK)
                {
                    // Cancel: auto-add stays suppressed while a deduction exists.
                    _suppressAutoAdd = HasDeduction;
                    return;
                }
                // A "Remove" result clears the deduction; ApplyDeduction(null) then re-arms
                // auto-add since the dialog flag is already false.
                if (r.Parameters.ContainsKey("Remove"))
                {
                    ApplyDeduction(null);
                    return;
                }
                // Applying a new deduction leaves _suppressAutoAdd set, so the serial stream does
                // not add on its own; only AddToCart or a manual add does.
                ApplyDeduction(new DeductionState
                {
                    Value = r.Parameters.GetValue<double>("Value"),
                    Unit = r.Parameters.GetValue<int>("Unit"),
                    ReasonCode = r.Parameters.GetValue<string>("ReasonCode"),
                    Note = r.Parameters.GetValue<string>("Note")
                });
                // AddToCart: add the net weight to the order right away.
                if (r.Parameters.ContainsKey("AddToCart"))
                {
                    OnAddProductToOrderWithDigitalScale();
                }
            });
        }

        /// <summary>
        /// Central update for every deduction change: it stores the state, refreshes the derived
        /// properties, recomputes net Weight from GrossWeight, then TotalPrice, the barcode and the
        /// customer display, in that order because each step reads the one before.
        /// </summary>
        private void ApplyDeduction(DeductionState state)
        {
            _deduction = state;
            // Re-arm auto-add when the deduction is cleared outside the dialog.
            if (state == null && !_isDeductionDialogOpen)
            {
                _suppressAutoAdd = false;
            }
            RaisePropertyChanged(nameof(HasDeduction));
            RaisePropertyChanged(nameof(isWeightModified));
            RaisePropertyChanged(nameof(DeductionSummary));
            // TotalPrice tracks the net weight on every deduction change.
            Weight = ComputeNetWeight(GrossWeight);
            TotalPrice = ProductPrice.Multiply(Weight).ToDouble();
            // BarcodeFormat derives from TotalPrice/Weight.
            UpdateBarcodeFormat();
            if (SolveNorettings.isEnableCustomerDisplay)
            {
                if (SolveNorettings.CustomerDisplayType?.Equals(CustomerDisplay.LCD.ToString("D")) == true)
                {
                    _ea.GetEvent<DigitalScaleSendEvent>().Publish(new Model.DigitalScaleInfo
                    {
                        isOpen = true,
                        productName = Product.name,
                        productPrice = Utility.Instance.DisplayCurrencyType(ProductPrice, DisplayCurrencyType.symbol),
                        productUnit = Product.unit.name,
                        weight = Weight,
                        isEditWeight = isWeightModified,
                        isOverWeight = isOverWeight,
                        unit = UnitType,
                        total = Utility.Instance.DisplayCurrencyType(TotalPrice, DisplayCurrencyType.symbol)
                    });
                }
            }
        }

        /// <summary>
        /// The "chrome" printer mode prints directly through the label service. Any other mode
        /// publishes a weight-label event with formatted prices, spaces removed.
        /// </summary>
        private void OnPrintBarcodeSticker()
        {
            var config = Utility.Instance.OrderStickerSetting;
            if (config.printerMode.ToLower() == "chrome")
            {
                LabelPrinterService.Instance.PrintWeightBarCodeLabelWithChrome(Weight, TotalPrice, Product, _barcode, ProductPrice, false);
            }
            else
            {
                _ea.GetEvent<ShopPrintWeightLabelEvent>().Publish(new LabelSticker
                {
                    Weight = $"{Weight} {Product.unit.name}",
                    Price = Utility.Instance.DisplayCurrencyType(ProductPrice, DisplayCurrencyType.symbol).Replace(" ", ""),
                    TotalPrice = Utility.Instance.DisplayCurrencyType(TotalPrice, DisplayCurrencyType.symbol).Replace(" ", ""),
                    Name = Product.name,
                    UnitName = Product.unit.name,
                    Barcode = _barcode,
                    LabelStyle = "Weight"
                });
            }
        }

        /// <summary>
        /// Lets staff type a weight instead of reading the scale. On a positive value the serial
        /// handler is detached so later frames cannot overwrite it, and the value is treated as a
        /// new gross reading.
        /// </summary>
        private void OnAddWeightByNumpad()
        {
            var paramNumpad = new DialogParameters();
            paramNumpad.Add("Title", "จำนวนสินค้า");
            // Seed from the gross weight so a re-entered value is not deducted twice.
            paramNumpad.Add("ValueNumpad", GrossWeight > 0 ? GrossWeight : Weight);
            paramNumpad.Add("NumpadType", NumpadType.DigitalScale);

            _dialogService.ShowDialogSafe("NumpadView", paramNumpad, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var value = r.Parameters.GetValue<double>("ValueNumpad");
                    if (value > 0)
                    {
                        if (Utility.Instance.SerialPortStream != null && SolveNorettings.DigitalScaleModeType.Equals("DigitalScale"))
                        {
                            Utility.Instance.SerialPortStream.DataReceived -= new EventHandler<SerialDataReceivedEventArgs>(SerialPort_DataReceived);
                        }

                        // Set before SetGrossWeight so the Weight setter's auto-close check sees a
                        // typed weight and skips it.
                        isEditWeight = true;
                        // Goes through SetGrossWeight, so an active deduction is applied to the
                        // typed value just as it is to a scale reading.
                        SetGrossWeight(value);

                        var totalPrice = ProductPrice.Multiply(Weight);
                        TotalPrice = totalPrice.ToDouble();

                        UpdateBarcodeFormat();

                        if (SolveNorettings.isEnableCustomerDisplay)
                        {
                            if (SolveNorettings.CustomerDisplayType?.Equals(CustomerDisplay.LCD.ToString("D")) == true)
                            {
                                _ea.GetEvent<DigitalScaleSendEvent>().Publish(new Model.DigitalScaleInfo
                                {
                                    isOpen = true,
                                    productName = Product.name,
                                    productPrice = Utility.Instance.DisplayCurrencyType(ProductPrice, DisplayCurrencyType.symbol),
                                    productUnit = Product.unit.name,
                                    weight = Weight,
                                    isEditWeight = isWeightModified,
                                    isOverWeight = isOverWeight,
                                    unit = UnitType,
                                    total = Utility.Instance.DisplayCurrencyType(TotalPrice, DisplayCurrencyType.symbol)
                                });
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// False means serial reading is skipped. A missing model shows an alert, while a
        /// non-serial mode or a missing port fails silently.
        /// </summary>
        private bool CheckValidateDigitalScaleSetting()
        {
            if (!SolveNorettings.DigitalScaleModeType.Equals("DigitalScale"))
            {
                return false;
            }

            var digitalScaleModel = SolveNorettings.DigitalScaleModel;
            if (string.IsNullOrWhiteSpace(digitalScaleModel) || digitalScaleModel.Equals("-1"))
            {
                Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "ไม่ได้ระบุ เครื่องชั่งดิจิตอล", "", DIGITAL_SCALE_DIALOG_HOST);
                return false;
            }

            var portCOMDigitalScale = SolveNorettings.PortCOMDigitalScale;
            if (string.IsNullOrWhiteSpace(portCOMDigitalScale) || portCOMDigitalScale.Equals("-1"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Port setup runs on a worker thread so opening the port does not block the UI. It pushes
        /// the first display update, opens the port if closed, attaches the frame handler and
        /// starts the 500 ms log timer once.
        /// </summary>
        private async void ReadSerialPort()
        {
            await Task.Run(() =>
            {
                if (CheckValidateDigitalScaleSetting())
                {
                    var portCOMDigitalScale = SolveNorettings.PortCOMDigitalScale;
                    try
                    {
                        ShowLoading();
                        if (SolveNorettings.isEnableCustomerDisplay)
                        {
                            if (SolveNorettings.CustomerDisplayType?.Equals(CustomerDisplay.LCD.ToString("D")) == true)
                            {
                                _ea.GetEvent<DigitalScaleSendEvent>().Publish(new Model.DigitalScaleInfo
                                {
                                    isOpen = true,
                                    productName = Product.name,
                                    productPrice = Utility.Instance.DisplayCurrencyType(ProductPrice, DisplayCurrencyType.symbol),
                                    productUnit = Product.unit.name,
                                    weight = Weight,
                                    isEditWeight = isWeightModified,
                                    isOverWeight = isOverWeight,
                                    unit = UnitType,
                                    total = Utility.Instance.DisplayCurrencyType(TotalPrice, DisplayCurrencyType.symbol)
                                });
                            }
                        }

                        if (Utility.Instance.SerialPortStream != null && !Utility.Instance.SerialPortStream.IsOpen)
                        {
                            Utility.Instance.SerialPortStream.Open();
                        }

                        _log.Information($"Digital Scale Dialog DataReceived Start...");
                        // Subscribed without a prior removal, unlike OnReConnected; OnDialogClosed
                        // removes it.
                        Utility.Instance.SerialPortStream.DataReceived += new EventHandler<SerialDataReceivedEventArgs>(SerialPort_DataReceived);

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
                        _log.Information($"Digital Scale Dialog DataReceived Error => msg: {ex.Message}");
                        _logError.Error(ex, ex.Message);
                        HideLoading();
                        // Same error handling as OnReConnected: a port-state error asks for a
                        // cable replug, other errors show their message.
                        if (ex.Message.Contains("serial port state"))
                        {
                            Utility.Instance.ShowAlertDialogWithForegroundAsync("เชื่อมต่อเครื่องชั่งไม่สำเร็จ",
                            "กรุณาถอดสายเครื่องชั่งออกจากคอมพิวเตอร์ และเสียบใหม่อีกครั้ง", "", DIGITAL_SCALE_DIALOG_HOST);
                        }
                        else
                        {
                            Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", DIGITAL_SCALE_DIALOG_HOST);
                        }
                    }
                }
                else
                {
                    _log.Information($"Digital Scale Dialog Invalid Settings");
                }
            });
        }

        /// <summary>
        /// Example: "=05.1" reversed is "1.50=", and dropping "=" leaves "1.50", which then parses
        /// as the weight.
        /// </summary>
        private string GetValueForSerialPort(string rawValue)
        {
            return new string(rawValue.Reverse().ToArray()).Replace("=", "");
        }

        /// <summary>
        /// Takes the sign and the text after its last occurrence, removing spaces and "kg".
        /// Example: "ST,GS,+ 1.250 kg" gives "+1.250". With no sign at all it returns "none". "+"
        /// is tested first, so it wins when both signs appear.
        /// </summary>
        private string GetValueForBLE(string rawValue)
        {
            string direction = "none";
            if (rawValue.Contains("+"))
            {
                direction = "+";
            }
            else if (rawValue.Contains("-"))
            {
                direction = "-";
            }
            if (direction.Equals("none"))
            {
                return "none";
            }
            string cleanedString = rawValue.Substring(rawValue.LastIndexOf(direction) + 1).Replace(" ", "").Replace("kg", "");
            cleanedString = direction + cleanedString;

            return cleanedString;
        }

        /// <summary>
        /// Keeps only digits and dots from a frame that mentions "kg" and appends one "0". The
        /// first branch covers frames whose first six characters hold the "st,gs," header; the
        /// second covers any other "kg" frame the same way.
        /// </summary>
        private string GetValueForTigerTI01(string rawValue)
        {
            // The header test needs more than 6 characters; shorter frames skip straight to the
            // plain "kg" check.
            string atText = rawValue.Length > 6 ? rawValue.Substring(0, 6) : "";
            if (atText.ToLower().Contains("st,gs,") && rawValue.ToLower().Contains("kg"))
            {
                string onlyNumbers = Regex.Replace(rawValue.Replace(Environment.NewLine, ""), @"[^0-9.]+", "");
                if (string.IsNullOrWhiteSpace(onlyNumbers))
                    return "none";

                onlyNumbers += "0";
                return onlyNumbers;
            }

            if (rawValue.ToLower().Contains("kg"))
            {
                string onlyNumbers = Regex.Replace(rawValue.Replace(Environment.NewLine, ""), @"[^0-9.]+", "");
                if (string.IsNullOrWhiteSpace(onlyNumbers))
                    return "none";

                // Add '0' digit to make it 4 digits,  (0.160 => 0.1600)
                onlyNumbers += "0";
                return onlyNumbers;
            }
            return "none";
        }

        /// <summary>
        /// Parses the reply to the polling request. Six characters after the last ":W=" form a hex
        /// integer, and the one character after the last ".w=" is the power of ten to divide by.
        /// Example: "0004E2" is 1250 and ".w=3" divides by 1000, giving 1.25.
        /// </summary>
        private string GetValueForCL5200(string rawValue)
        {
            try
            {
                if (rawValue.Contains("W45F04,00"))
                {
                    string coefficient = rawValue.Substring(rawValue.LastIndexOf(":W=") + 3).Substring(0, 6);
                    string amount = rawValue.Substring(rawValue.LastIndexOf(".w=") + 3).Substring(0, 1);

                    long coefficientLong = Convert.ToInt64(coefficient, 16);
                    double amountDouble = Math.Pow(10.0, double.Parse(amount));

                    return (new decimal(coefficientLong)).Divide(amountDouble).ToString();
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
            // Frames without the reply marker, or too short for the substrings, end up here and
            // are ignored by the caller.
            return "none";
        }

        /// <summary>
        /// Splits the frame on spaces and, when there are at least three parts, takes the second
        /// one with "p" removed. Example: "ST 1.250p kg" gives "1.250".
        /// </summary>
        private string GetValueForWintec(string rawValue)
        {
            try
            {
                string[] tempStrArray = rawValue.Split(' ');
                if (tempStrArray.Length > 2)
                {
                    string weight = tempStrArray[1].ToLower().Replace("p", "");// p = decimal position
                    return weight;
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
            return "none";
        }

        /// <summary>
        /// Number of trailing verification bytes at the end of the data part. "Text" holds its
        /// bytes as hex, two characters per byte, so "0D0A" counts as 2. Unknown modes return 0,
        /// which turns the check off.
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
                    return SolveNorettings.VerifyTextDigitalScale.Length / 2;
                default:
                    return 0;
            }
        }

        /// Hex dump of the last raw frame (length suffix), appended to debug rows.
        public string weightHexDebug { get; set; }

        /// Parsed value(s) of the last raw frame.
        public string weightTextDebug { get; set; }

        /// <summary>
        /// Called on the serial port's thread for each chunk of data. Configurable models are
        /// parsed by byte offsets from the settings; the others use a per-model text parser. Both
        /// paths feed SetGrossWeight and the stability, beep and auto-add logic.
        /// </summary>
        private void SerialPort_DataReceived(object sender, RJCP.IO.Ports.SerialDataReceivedEventArgs e)
        {
            SerialPortStream serialPort = (SerialPortStream)sender;
            try
            {
                // Marks the link as alive for the one-second connection timer, even if the frame
                // later fails to parse.
                isReceiveData = true;

                // More than 100 waiting bytes means readings have piled up. Both buffers are
                // dropped so the next reading is fresh rather than stale.
                if (serialPort.BytesToRead > 100)
                {
                    serialPort.DiscardOutBuffer();
                    serialPort.DiscardInBuffer();
                    return;
                }
                byte[] bytes = new byte[serialPort.BytesToRead];
                serialPort.Read(bytes, 0, bytes.Length);

                // Capture the raw frame for the dev log, whether or not it parses.
                weightHexDebug = $"{BitConverter.ToString(bytes).Replace("-", " ")}({bytes.Length})";

                // Models parsed with the byte layout from settings: head, weight, unit and tare
                // field sizes, plus optional trailing verification bytes.
                if (SolveNorettings.DigitalScaleModel.Equals("Custom")
                    || SolveNorettings.DigitalScaleModel.Equals("Tiger TPRS-01A")
                    || SolveNorettings.DigitalScaleModel.Equals("Tiger TTA-01")
                    || SolveNorettings.DigitalScaleModel.Equals("Sunford")
                    || SolveNorettings.DigitalScaleModel.Equals("SunfordScientific")
                    )
                {
                    var dataSizeDigitalScale = SolveNorettings.DataSizeDigitalScale;
                    var headSizeDigitalScale = SolveNorettings.HeadSizeDigitalScale;
                    var weightSizeDigitalScale = SolveNorettings.WeightSizeDigitalScale;
                    var unitSizeDigitalScale = SolveNorettings.UnitSizeDigitalScale;
                    var tareSizeDigitalScale = SolveNorettings.TareSizeDigitalScale;
                    var optionSize = getOptionSize();

                    // A frame is used only when its length equals data size plus tare size
                    // exactly. Partial or merged chunks are skipped, though the debug text still
                    // records them.
                    var calibrationSize = dataSizeDigitalScale + tareSizeDigitalScale;
                    double weight = 0;
                    double tare = 0;
                    bool valueCondition = true;
                    var originValueFromBuffer = "";

                    if (calibrationSize == bytes.Length && weightSizeDigitalScale > 0)
                    {
                        if (weightSizeDigitalScale > 0)
                        {
                            // The weight field starts after the header. Its bytes become hex and
                            // then ASCII, keeping only minus, digits and dots. A failed parse
                            // leaves the weight at 0.
                            var weightData = bytes.Skip(headSizeDigitalScale).Take(weightSizeDigitalScale).ToArray();
                            var weightHex = EDCHelper.Instance.ByteArrayToHexString(weightData, SolveNorettings.isLittleEndianDigitalScale);
                            var weightAscii = EDCHelper.Instance.HexStringToAscii(weightHex);

                            originValueFromBuffer = Regex.Replace(weightAscii.Replace(Environment.NewLine, ""), @"[^-0-9.]+", "");

                            double.TryParse(originValueFromBuffer, out weight);
                        }

                        // The unit text keeps only the letters k, g, l and b. Either setting may
                        // be "Nothing", which means the unit read from the frame is used.
                        if (unitSizeDigitalScale > 0)
                        {
                            var unitData = bytes.Skip(headSizeDigitalScale + weightSizeDigitalScale).Take(unitSizeDigitalScale).ToArray();
                            var unitHex = EDCHelper.Instance.ByteArrayToHexString(unitData, SolveNorettings.isLittleEndianDigitalScale);
                            var unitAscii = EDCHelper.Instance.HexStringToAscii(unitHex);
                            // kg , g , lb only
                            var unitText = Regex.Replace(unitAscii.Replace(Environment.NewLine, "").ToLower(), @"[^kglb]+", "");
                            var origin = SolveNorettings.OriginUnitTypeDigitalScale.Equals("Nothing") ? unitText : SolveNorettings.OriginUnitTypeDigitalScale;
                            var pos = SolveNorettings.POSUnitTypeDigitalScale.Equals("Nothing") ? unitText : SolveNorettings.POSUnitTypeDigitalScale;

                            OriginalUnitType = origin;
                            UnitType = pos;

                            // Example: the frame says "kg" and the POS unit is "g", so 1.25
                            // becomes 1250 before pricing.
                            weight = convertWeightValue(weight, origin, pos);
                        }

                        if (optionSize > 0)
                        {
                            // The verification bytes sit at the end of the data part, before any
                            // tare bytes. A mismatch sets valueCondition to false, and the reading
                            // is discarded below.
                            var checksumData = bytes.Skip(dataSizeDigitalScale - optionSize).Take(optionSize).ToArray();
                            string checksumHex = EDCHelper.Instance.ByteArrayToHexString(checksumData, SolveNorettings.isLittleEndianDigitalScale);

                            // 0D0A = CR LF, 0D = CR, 0A = LF
                            switch (SolveNorettings.VerifyDigitalScale)
                            {
                                case "CR":
                                    valueCondition = checksumHex.Equals("0D");
                                    break;
                                case "LF":
                                    valueCondition = checksumHex.Equals("0A");
                                    break;
                                case "CRLF":
                                    valueCondition = checksumHex.Equals("0D0A");
                                    break;
                                case "Text":
                                    valueCondition = checksumHex.Equals(SolveNorettings.VerifyTextDigitalScale.ToUpper());
                                    break;
                            }
                        }

                        // Over weight is recalculated for every frame and stays false unless the
                        // stable checks below find a reason.
                        isOverWeight = false;
                        isUnderWeight = (weight < 0);

                        if (isStable)
                        {
                            // Tare and sign checks need a stable weight and tare bytes after the
                            // data part. They compare the byte after the unit field with fixed
                            // marker values and the weight plus tare with getWeightLimit.
                            if (SolveNorettings.DigitalScaleModel.Equals("Tiger TPRS-01A") || bytes.Length > dataSizeDigitalScale)
                            {
                                if (dataSizeDigitalScale > 0 && bytes.Length > dataSizeDigitalScale)
                                {
                                    var tareData = bytes.Skip(dataSizeDigitalScale).ToArray();
                                    var tareHex = EDCHelper.Instance.ByteArrayToHexString(tareData, SolveNorettings.isLittleEndianDigitalScale);
                                    var tareAscii = EDCHelper.Instance.HexStringToAscii(tareHex);

                                    tareAscii = Regex.Replace(tareAscii.Replace(Environment.NewLine, ""), @"[^0-9.]+", "");

                                    double.TryParse(tareAscii, out tare);
                                    tare = convertWeightValue(tare, OriginalUnitType, UnitType);

                                    var negativeData = bytes.Skip(headSizeDigitalScale + weightSizeDigitalScale + unitSizeDigitalScale).Take(1).ToArray();
                                    var negativeHex = EDCHelper.Instance.ByteArrayToHexString(negativeData, false);
                                    var weightLimit = getWeightLimit();

                                    if (weight == 0 && tare == 0 && !negativeHex.Equals("1B"))
                                    {
                                        isOverWeight = true;
                                    }
                                    else if (weight == 0 && tare > 0 && !negativeHex.Equals("3B"))
                                    {
                                        isOverWeight = true;
                                    }
                                    else if (weight + tare > weightLimit)
                                    {
                                        isOverWeight = true;
                                    }
                                }
                            }
                        }

                        // A frame that fails verification changes no weight or price state.
                        if (valueCondition)
                        {
                            if (weight <= 0)
                            {
                                countSoundBeep = 0;
                            }

                            // Stability example: readings 1.2, 1.2, then five more of 1.2 push
                            // countSameResult from 0 to 6; above 5, so isStable turns on. A
                            // different value resets the count and clears blink, beep and stable.
                            if (cacheWeight == weight)
                            {
                                countSameResult = countSameResult + 1;
                            }
                            else
                            {
                                cacheWeight = weight;
                                countSameResult = 0;
                                countSoundBeep = 0;
                                isBlink = false;
                                isStable = false;
                            }

                            SetGrossWeight(weight);

                            var totalPrice = ProductPrice.Multiply(Weight);

                            // A negative reading prices at 0 instead of a negative total.
                            TotalPrice = isUnderWeight ? 0 : totalPrice.ToDouble();

                            if (countSameResult > 5)
                            {
                                isStable = true;

                                if (weight > 0)
                                {
                                    // Blink, barcode, beeps and auto-add run on the UI thread
                                    // because they touch UI-bound timers and can close the dialog.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        if (!isBlink)
                                        {
                                            isBlink = true;
                                            UpdateBarcodeFormat();
                                        }

                                        // Beeps at most three times per stable weight; Debounce
                                        // collapses calls that come within 100 ms.
                                        if (countSoundBeep < 3)
                                        {
                                            countSoundBeep += 1;
                                            beepCustomDT.Debounce(() =>
                                            {
                                                Console.Beep();
                                                UpdateBarcodeFormat();
                                            }, TimeSpan.FromMilliseconds(100), true);
                                        }

                                        // Auto-add closes the dialog with this weight, unless the
                                        // deduction flow has suppressed it.
                                        if (isAddProductToOrderAuto && !_suppressAutoAdd)
                                        {
                                            OnAddProductToOrderWithDigitalScale();
                                        }
                                    });
                                }
                            }
                        }

                    }
                    // Debug line for the developer log: expected length, actual length, weight
                    // field size, parsed text, verification result, weight and tare.
                    weightTextDebug = $"1.{calibrationSize} 2.{bytes.Length} 3.{weightSizeDigitalScale} wa={originValueFromBuffer} v={valueCondition} w={weight} t={tare}";
                }
                else
                {
                    //Hex convert to Ascii code
                    string hex = EDCHelper.Instance.ByteArrayToHexString(bytes, SolveNorettings.isLittleEndianDigitalScale);
                    // Non-configurable models send text: the whole chunk is decoded to ASCII and
                    // handed to the parser for the model. Unknown models are ignored.
                    string rawValue = EDCHelper.Instance.HexStringToAscii(hex);
                    string newValue = "";
                    switch (SolveNorettings.DigitalScaleModel)
                    {
                        case "Tiger TPLS-01P":
                            {
                                newValue = GetValueForSerialPort(rawValue);
                            }
                            break;

                        case "Tiger TI-01":
                        case "Bluetooth Adapter":
                            {
                                newValue = GetValueForTigerTI01(rawValue);
                            }
                            break;

                        case "Tiger TWT-01":
                        case "CAS ED30H":
                            {
                                newValue = GetValueForBLE(rawValue);
                            }
                            break;
                        case "CAS CL5200":
                            {
                                newValue = GetValueForCL5200(rawValue);
                            }
                            break;
                        case "Wintec":
                            {
                                newValue = GetValueForWintec(rawValue);
                            }
                            break;
                        default: return;
                    }

                    // "none" is the parsers' shared marker for a frame that carries no usable
                    // weight.
                    if (newValue.Equals("none"))
                    {
                        return;
                    }

                    if (double.TryParse(newValue, out double result))
                    {
                        if (result <= 0)
                        {
                            countSoundBeep = 0;
                        }

                        if (cacheWeight == result)
                        {
                            // Repeated zero frames are dropped early, so an empty scale does not
                            // keep re-setting the weight or counting toward stability.
                            if (result == 0)
                            {
                                return;
                            }
                            countSameResult = countSameResult + 1;
                        }
                        else
                        {
                            cacheWeight = result;
                            countSameResult = 0;
                            countSoundBeep = 0;
                            isBlink = false;
                            isStable = false;
                        }

                        SetGrossWeight(result);

                        var totalPrice = ProductPrice.Multiply(Weight);
                        // Unlike the configurable path, a negative result is priced as is here,
                        // not clamped to 0.
                        TotalPrice = totalPrice.ToDouble();

                        if (countSameResult > 5)
                        {
                            isStable = true;
                            if (result > 0)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (!isBlink)
                                    {
                                        isBlink = true;
                                        UpdateBarcodeFormat();
                                    }
                                    if (countSoundBeep < 3)
                                    {
                                        countSoundBeep += 1;
                                        beepStandardDT.Debounce(() =>
                                        {
                                            Console.Beep();
                                        }, TimeSpan.FromMilliseconds(100), true);
                                    }
                                    if (isAddProductToOrderAuto && !_suppressAutoAdd)
                                    {
                                        OnAddProductToOrderWithDigitalScale();
                                    }
                                });
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Parse errors are logged and, in developer mode with logging on, added to the top
                // of the on-screen log.
                _logError.Error(ex, ex.Message);
                if (isDeveloperMode && isStartDigitalScaleLog)
                {
                    var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        DigitalScaleLogs.Insert(0, new DevLog { index = DigitalScaleLogs.Count + 1, message = ex.Message, timestamp = timestamp.ToString() });
                    });

                }
            }
        }

        /// <summary>
        /// Converts between kg, g and lb using 0.45359237 kg per lb. "k" is treated as grams.
        /// Unknown source units, or the same source and target, return the value unchanged.
        /// Example: 2 lb to kg gives 0.907.
        /// </summary>
        private static double convertWeightValue(double value, string originUnitType, string posUnitType)
        {
            switch (originUnitType)
            {
                case "kg":
                    if (posUnitType.Equals("g"))
                        value *= 1000;
                    else if (posUnitType.Equals("lb"))
                        value /= 0.45359237;
                    break;
                case "g":
                case "k":
                    if (posUnitType.Equals("kg"))
                        value /= 1000;
                    else if (posUnitType.Equals("lb"))
                        value /= 453.59237;
                    break;
                case "lb":
                    if (posUnitType.Equals("g"))
                        value *= 453.59237;
                    else if (posUnitType.Equals("kg"))
                        value *= 0.45359237;
                    break;
            }
            return value;
        }

        /// <summary>
        /// Upper limit for weight plus tare in the current unit: grams, kilograms, or the fallback
        /// value for any other unit. Zero and tare limits below follow the same pattern.
        /// </summary>
        private double getWeightLimit()
        {
            double value = UnitType.Equals("g") || UnitType.Equals("k") ? 30090
                                 : UnitType.Equals("kg") ? 30.09
                                 : 66.337;
            return value;
        }

        private double geZeroLimit()
        {
            double value = UnitType.Equals("g") || UnitType.Equals("k") ? 600
                                 : UnitType.Equals("kg") ? 0.6
                                 : 1.322;
            return value;
        }

        private double geTareLimit()
        {
            double value = UnitType.Equals("g") || UnitType.Equals("k") ? 15000
                                 : UnitType.Equals("kg") ? 15
                                 : 33.069;
            return value;
        }

        /// <summary>
        /// Runs every 500 ms on a thread-pool thread. It refreshes the customer display, the only
        /// update here that also carries isUnderWeight, and in developer logging mode records the
        /// latest raw and parsed frame.
        /// </summary>
        private void WriteDataToLogs(object sender, ElapsedEventArgs e)
        {
            if (SolveNorettings.isEnableCustomerDisplay)
            {
                if (SolveNorettings.CustomerDisplayType?.Equals(CustomerDisplay.LCD.ToString("D")) == true)
                {
                    _ea.GetEvent<DigitalScaleSendEvent>().Publish(new Model.DigitalScaleInfo
                    {
                        isOpen = true,
                        productName = Product.name,
                        productPrice = Utility.Instance.DisplayCurrencyType(ProductPrice, DisplayCurrencyType.symbol),
                        productUnit = Product.unit.name,
                        weight = Weight,
                        isEditWeight = isWeightModified,
                        isOverWeight = isOverWeight,
                        isUnderWeight = isUnderWeight,
                        unit = UnitType,
                        total = Utility.Instance.DisplayCurrencyType(TotalPrice, DisplayCurrencyType.symbol)
                    });
                }
            }

            if (isDeveloperMode && isStartDigitalScaleLog)
            {
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The collection is bound to the UI, so the insert is marshalled to the
                // dispatcher. Newest rows go first, numbered by the count before the insert.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    DigitalScaleLogs.Insert(0, new DevLog { index = DigitalScaleLogs.Count + 1, message = weightHexDebug, text = weightTextDebug, timestamp = timestamp.ToString() });
                });
            }
        }

        private bool _isEnableZeroAndTare;
        public bool isEnableZeroAndTare
        {
            get { return _isEnableZeroAndTare; }
            set { SetProperty(ref _isEnableZeroAndTare, value); }
        }

        /// <summary>
        /// Setup order matters: settings first, then dialog parameters, then the price, the unit,
        /// the port and the barcode, since each later step reads what the earlier ones set.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Serilog.Log.Information($"{System.Reflection.MethodBase.GetCurrentMethod().Name} {this.GetType().Name}\n");
            try
            {
                _log.Information($"Digital Scale Dialog Opened.\n");

                Utility.Instance.isTemporaryDisableAnimation = true;

                // Settings must be loaded before isAddProductToOrderAuto is assigned. Its setter
                // persists the value only when SolveNorettings is set.
                SolveNorettings = Utility.Instance.SolveNorettings;
                PortCOM = SolveNorettings.PortCOMDigitalScale;

                // The setter persists this straight back; SolveNorettings is already set at this
                // point.
                isAddProductToOrderAuto = SolveNorettings.isAddProductToOrderAuto;
                _isEnableAutoCloseDigitalScale = SolveNorettings.ExtraSettingsObj.isEnableAutoCloseDigitalScale;

                ShopSetting = _realmManager.GetShopSetting();

                ClassifierSetting = ImageClassifierConfigPersistence.Load(null);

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

                Permission = PermissionHelper.Instance.permission;

                if (isShopBuyMode)
                {
                    // Shop buy mode prices at the vendor price when set, otherwise at cost, and
                    // ignores member and relation pricing.
                    ProductPrice = Product.vendor_product_price > 0 ? Product.vendor_product_price : Product.cost;
                }
                else
                {
                    if (parameters.ContainsKey("RelationPriceParentDict"))
                    {
                        RelationPriceParentDict = parameters.GetValue<Dictionary<string, string>>("RelationPriceParentDict");
                        RelationPriceDict = parameters.GetValue<Dictionary<string, List<RelationPriceProduct>>>("RelationPriceDict");
                    }

                    // The original stock is kept and restored in finally, so the product leaves
                    // pricing unchanged even if pricing throws.
                    var stock = Product.stock;
                    try
                    {
                        Product.stock = 0; // Stock is cleared while pricing so the line is calculated without the quantity in stock
                        var orgPrice = ShopHelper.Instance.GetProductPrice(Product, Member, new List<Product>(), SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue, RelationPriceParentDict, RelationPriceDict);
                        ProductPrice = ShopHelper.Instance.GetProductPriceIncludeDiscount(orgPrice, Product, SolveNorettings.OrderPriceRoundingRule, SolveNorettings.OrderPriceRoundingRuleValue).ToDouble();
                    }
                    finally
                    {
                        Product.stock = stock;
                    }
                }

                // "Nothing" clears the unit so that frames carrying a unit, or the product unit,
                // decide it instead.
                UnitType = SolveNorettings.POSUnitTypeDigitalScale.Equals("Nothing") ? "" : SolveNorettings.POSUnitTypeDigitalScale;

                isEnableZeroAndTare = SolveNorettings.isEnableZeroAndTare;

                // async void and not awaited, so the port opens in the background while setup
                // continues.
                ReadSerialPort();

                if (SolveNorettings.DigitalScaleModeType.Equals("DigitalScale") && SolveNorettings.DigitalScaleModel.Equals("CAS CL5200"))
                {
                    DispatcherTimerCL5200();
                }

                // Builds the first barcode from the initial price and zero weight before any
                // reading arrives.
                UpdateBarcodeFormat();

            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                // Waits briefly before the alert, so the dialog host is in place to show it.
                await Task.Delay(300);
                Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", DIGITAL_SCALE_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Tells the customer display to close, detaches the frame handler, stops timers and the
        /// pending auto-close, and releases any training camera this dialog started.
        /// </summary>
        public void OnDialogClosed()
        {
            if (SolveNorettings.isEnableCustomerDisplay)
            {
                if (SolveNorettings.CustomerDisplayType?.Equals(CustomerDisplay.LCD.ToString("D")) == true)
                {
                    _ea.GetEvent<DigitalScaleSendEvent>().Publish(new Model.DigitalScaleInfo
                    {
                        isOpen = false
                    });
                }
            }

            if (Utility.Instance.SerialPortStream != null && SolveNorettings.DigitalScaleModeType.Equals("DigitalScale"))
            {
                Utility.Instance.SerialPortStream.DataReceived -= new EventHandler<SerialDataReceivedEventArgs>(SerialPort_DataReceived);
            }

            isConnected = false;
            // Set before the camera stop, so an AI camera start still in progress releases the
            // camera once it finishes.
            _isDialogClosed = true;
            _writeTimer?.Stop();
            timer?.Stop();
            autoCloseDT?.CancelDebounce();
            StopAITrainingCameraStream();
            _log.Information($"Digital Scale Dialog Closed.\n");
        }
    }
}
