/*
 * Drives the screen where a staff member opens a sales shift (clock-in) by entering an opening
 * cash amount. The amount comes from a numpad, physical keys, per-denomination counts, a counting
 * dialog or a cash recycling machine's balance, and it collects in the string ValueNumpad.
 * LoadDataAsync loads shop, staff and the latest round from the repository, then decides whether
 * to resume an open round or start the next one. When navigation parameters carry a closing
 * summary, it also sends and shows that summary. OnSubmitTimeStamping parses ValueNumpad, creates
 * the schedule on the server, stores it locally, persists the clock-in flags to SQLite and
 * navigates to the shop tabs. OnNavigatedTo must store the navigation context and set up the cash
 * machine before LoadDataAsync reads them.
 */
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using Serilog;
using Serilog.Events;
using Serilog.Exceptions;
using Serilog.Exceptions.Core;
using Serilog.Exceptions.Destructurers;
using Serilog.Formatting.Json;
using Serilog.Sinks.File;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

namespace solbeto.ViewModels
{
    public class TimeStampingViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {

        /// <summary>
        /// Dialog host name passed to every ShowAlertDialogAsync call here, so error alerts open
        /// inside this view's own dialog host.
        /// </summary>
        private const string TIME_STAMPING_DIALOG_HOST = "TimeStampingDialogHost";
        private readonly IEventAggregator _ea;
        private readonly IRegionManager _regionManager;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Receives the active clock schedule through SetClockSchedule, either the resumed server
        /// round or the newly created one.
        /// </summary>
        public RealmManager _realmManager { get; set; }
        /// <summary>
        /// Raised by UpdateCodeBehide 300 ms after LoadDataAsync starts, so the view's code-behind
        /// can refresh after the loaded data is bound.
        /// </summary>
        public event Action RequestCodeBehideToUpdate;

        /// <summary>
        /// With KeepAlive true, Prism keeps this view and view model in the region after navigating
        /// away, so field values survive between visits. LoadDataAsync resets the numpad to "0" on
        /// each load.
        /// </summary>
        public bool KeepAlive => true;

        private bool _isLoading;
        /// <summary>
        /// Set together with isShowProgressLoading by ShowLoading and HideLoading; the two flags
        /// always change as a pair here.
        /// </summary>
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }
        private bool _isShowProgressLoading;
        public bool isShowProgressLoading
        {
            get { return _isShowProgressLoading; }
            set { SetProperty(ref _isShowProgressLoading, value); }
        }
        private bool _isHaveNewVersion;
        public bool isHaveNewVersion
        {
            get { return _isHaveNewVersion; }
            set { SetProperty(ref _isHaveNewVersion, value); }
        }

        private int _cashMachineStatus;
        /// <summary>
        /// Holds a CashMachine_Creatus_CashMachineStatus value cast to int for every vendor branch.
        /// It is Workings while a fetch is in flight, Online after a good response, Min_Stacker
        /// when the machine reports low change, and Error otherwise.
        /// </summary>
        public int CashMachineStatus
        {
            get { return _cashMachineStatus; }
            set { SetProperty(ref _cashMachineStatus, value); }
        }

        private double _totalBalanceCashMachine;
        /// <summary>
        /// Total cash in the machine from the last successful balance fetch; also copied into
        /// ValueNumpad so it becomes the proposed opening amount.
        /// </summary>
        public double TotalBalanceCashMachine
        {
            get { return _totalBalanceCashMachine; }
            set { SetProperty(ref _totalBalanceCashMachine, value); }
        }
        private double _changeableCashMachine;
        /// <summary>
        /// Amount the machine can give as change. Depending on the vendor branch it comes from
        /// stacker counts, equals the total, or comes from the recycler figure.
        /// </summary>
        public double ChangeableCashMachine
        {
            get { return _changeableCashMachine; }
            set { SetProperty(ref _changeableCashMachine, value); }
        }

        private StringData _selectedCheckOption;
        /// <summary>
        /// IsCashMachineSelected treats this option as "use the cash machine" only when its value
        /// is the string "1".
        /// </summary>
        public StringData SelectedCheckOption
        {
            get { return _selectedCheckOption; }
            set { SetProperty(ref _selectedCheckOption, value); }
        }

        private List<StringData> _checkOptions;
        /// <summary>
        /// Filled by InitialCashMachine. InitialCashMachine and HideCashMachine pick index 0 for
        /// the manual option and index 1 for the machine option.
        /// </summary>
        public List<StringData> CheckOptions
        {
            get { return _checkOptions; }
            set { SetProperty(ref _checkOptions, value); }
        }

        private bool _isShowDenomination;
        /// <summary>
        /// Shows the denomination panel. Both ways of changing it also reset the numpad and the
        /// denomination list, so a partial count never carries over.
        /// </summary>
        public bool isShowDenomination
        {
            get { return _isShowDenomination; }
            set { SetProperty(ref _isShowDenomination, value); }
        }
        private ObservableCollection<Denomination> _denominationList;
        /// <summary>
        /// Per-denomination counts whose value × qty sum feeds the numpad. Entries are replaced
        /// rather than edited in place, and ClearDenominationList swaps in a fresh collection, so
        /// bindings must follow property change as well as collection change.
        /// </summary>
        public ObservableCollection<Denomination> DenominationList
        {
            get { return _denominationList; }
            set { SetProperty(ref _denominationList, value); }
        }
        private DelegateCommand _toggleShowingDenominationCommand;
        /// <summary>
        /// Each command here is created lazily on first read and then reused, so the view always
        /// binds to the same instance.
        /// </summary>
        public DelegateCommand ToggleShowingDenominationCommand =>
            _toggleShowingDenominationCommand ?? (_toggleShowingDenominationCommand = new DelegateCommand(OnToggleShowingDenomination));

        private DelegateCommand _toggleShowingBankNotesCommand;
        public DelegateCommand ToggleShowingBankNotesCommand =>
            _toggleShowingBankNotesCommand ?? (_toggleShowingBankNotesCommand = new DelegateCommand(OnToggleShowingBankNotes));

        private DelegateCommand<Denomination> _selectedDenominationCommand;
        public DelegateCommand<Denomination> SelectedDenominationCommand =>
            _selectedDenominationCommand ?? (_selectedDenominationCommand = new DelegateCommand<Denomination>(OnSelectedDenomination));

        private DelegateCommand _openCashCounterCommand;
        public DelegateCommand OpenCashCounterCommand =>
            _openCashCounterCommand ?? (_openCashCounterCommand = new DelegateCommand(OnOpenCashCounter));

        private DelegateCommand _fetchCashMachineBalance;
        /// <summary>
        /// Runs OnFetchCashMachineBalance on demand. Because that method is async void, the command
        /// returns before the machine answers.
        /// </summary>
        public DelegateCommand FetchCashMachineBalance =>
            _fetchCashMachineBalance ?? (_fetchCashMachineBalance = new DelegateCommand(OnFetchCashMachineBalance));

        private CashMachineConfiguration _configuration;
        /// <summary>
        /// Deserialized from SolveNorettings.WebHookJSONConfig in InitialCashMachine; its vendor_id
        /// selects the branch in OnFetchCashMachineBalance.
        /// </summary>
        public CashMachineConfiguration Configuration
        {
            get { return _configuration; }
            set { SetProperty(ref _configuration, value); }
        }

        private bool _isCashMachineEnabled;
        public bool isCashMachineEnabled
        {
            get { return _isCashMachineEnabled; }
            set { SetProperty(ref _isCashMachineEnabled, value); }
        }

        private bool _isKioskMode;
        public bool isKioskMode
        {
            get { return _isKioskMode; }
            set { SetProperty(ref _isKioskMode, value); }
        }

        private bool _isSkipTimeStamping;
        /// <summary>
        /// Allows going to the shop without opening a shift. It is set from the staff permission
        /// when the server answers, and forced true when it does not or when a step fails.
        /// </summary>
        public bool isSkipTimeStamping
        {
            get { return _isSkipTimeStamping; }
            set { SetProperty(ref _isSkipTimeStamping, value); }
        }

        private bool _isNotConnectServer;
        /// <summary>
        /// OnCanExecute returns the negation of this flag, so submit is disabled while true. Every
        /// change is followed by SubmitTimeStampingCommand.RaiseCanExecuteChanged so the button
        /// updates.
        /// </summary>
        public bool isNotConnectServer
        {
            get { return _isNotConnectServer; }
            set { SetProperty(ref _isNotConnectServer, value); }
        }

        /// <summary>
        /// Every numpad, counter and cash machine path ends by copying ValueNumpad into
        /// DisplayNumber, so both hold the same text after any of those methods returns.
        /// </summary>
        private string _displayNumber;

        /// <summary>
        /// เป็นค่าปัจจุบันของ Numberpad
        /// </summary>
        public string DisplayNumber
        {
            get { return _displayNumber; }
            set { SetProperty(ref _displayNumber, value); }
        }

        /// <summary>
        /// The raw amount text built by the numpad methods. It holds at most two decimal digits and
        /// is parsed with double.Parse as the opening cash in OnSubmitTimeStamping.
        /// </summary>
        private string _valueNumpad;
        /// <summary>
        ///  เป็นสำหรับ Numberpad
        /// </summary>
        public string ValueNumpad
        {
            get
            {
                return _valueNumpad;
            }
            set { SetProperty(ref _valueNumpad, value); }
        }

        private int _roundClockIn;
        /// <summary>
        /// Round number for the shift about to open: the open server round's number when resuming,
        /// otherwise the last round plus one, or 1 when there is none.
        /// </summary>
        public int RoundClockIn
        {
            get { return _roundClockIn; }
            set { SetProperty(ref _roundClockIn, value); }
        }

        private ClockSchedule _clockSchedule;
        /// <summary>
        /// One instance created in the constructor and reused. OnSubmitTimeStamping overwrites its
        /// money, time, round, status and denominations on each attempt, and LoadDataAsync refills
        /// staff fields.
        /// </summary>
        public ClockSchedule ClockSchedule
        {
            get { return _clockSchedule; }
            set { SetProperty(ref _clockSchedule, value); }
        }

        private Staff _staff;
        public Staff Staff
        {
            get { return _staff; }
            set { SetProperty(ref _staff, value); }
        }

        private CashRegister _selectedCashRegister;
        public CashRegister SelectedCashRegister
        {
            get { return _selectedCashRegister; }
            set { SetProperty(ref _selectedCashRegister, value); }
        }

        private int _receiptWidth;
        /// <summary>
        /// ReceiptWidth, FontWeight, ReceiptFontSize and ReceiptSummaryFontSize hold receipt layout
        /// values that SetupReceipt resets on every load.
        /// </summary>
        public int ReceiptWidth
        {
            get { return _receiptWidth; }
            set { SetProperty(ref _receiptWidth, value); }
        }

        private string _fontWeight;
        public string FontWeight
        {
            get { return _fontWeight; }
            set { SetProperty(ref _fontWeight, value); }
        }
        private double _receiptFontSize = 34;
        public double ReceiptFontSize
        {
            get { return _receiptFontSize; }
            set { SetProperty(ref _receiptFontSize, value); }
        }

        private bool _isFirstPage = true;
        public bool isFirstPage
        {
            get { return _isFirstPage; }
            set { SetProperty(ref _isFirstPage, value); }
        }

        private bool _isLastPage = true;
        public bool isLastPage
        {
            get { return _isLastPage; }
            set { SetProperty(ref _isLastPage, value); }
        }

        private bool _isShowOrder;
        public bool isShowOrder
        {
            get { return _isShowOrder; }
            set { SetProperty(ref _isShowOrder, value); }
        }

        private bool _isShowCategory;
        public bool isShowCategory
        {
            get { return _isShowCategory; }
            set { SetProperty(ref _isShowCategory, value); }
        }

        private int _currentPage;
        public int CurrentPage
        {
            get { return _currentPage; }
            set { SetProperty(ref _currentPage, value); }
        }

        private int _pageSize;
        public int PageSize
        {
            get { return _pageSize; }
            set { SetProperty(ref _pageSize, value); }
        }

        private bool _isShowShopNameLocal;
        public bool isShowShopNameLocal
        {
            get { return _isShowShopNameLocal; }
            set { SetProperty(ref _isShowShopNameLocal, value); }
        }

        private string _shopNameLocal;
        public string ShopNameLocal
        {
            get { return _shopNameLocal; }
            set { SetProperty(ref _shopNameLocal, value); }
        }

        private double _summaryFoodDelivery;
        public double SummaryFoodDelivery
        {
            get { return _summaryFoodDelivery; }
            set { SetProperty(ref _summaryFoodDelivery, value); }
        }

        private bool _isShowExplainChannel;
        public bool isShowExplainChannel
        {
            get { return _isShowExplainChannel; }
            set { SetProperty(ref _isShowExplainChannel, value); }
        }

        private double _summaryOnlinePayment;
        public double SummaryOnlinePayment
        {
            get { return _summaryOnlinePayment; }
            set { SetProperty(ref _summaryOnlinePayment, value); }
        }

        private double _summaryEDC;
        public double SummaryEDC
        {
            get { return _summaryEDC; }
            set { SetProperty(ref _summaryEDC, value); }
        }

        private ObservableCollection<ReportSaleProduct> _previewReportSaleProductList;
        public ObservableCollection<ReportSaleProduct> PreviewReportSaleProductList
        {
            get { return _previewReportSaleProductList; }
            set { SetProperty(ref _previewReportSaleProductList, value); }
        }

        private ObservableCollection<SummaryOnlinePayment> _summaryOnlineList;
        public ObservableCollection<SummaryOnlinePayment> SummaryOnlineList
        {
            get { return _summaryOnlineList; }
            set { SetProperty(ref _summaryOnlineList, value); }
        }

        private ObservableCollection<SummaryEDCPayment> _summaryEDCList;
        public ObservableCollection<SummaryEDCPayment> SummaryEDCList
        {
            get { return _summaryEDCList; }
            set { SetProperty(ref _summaryEDCList, value); }
        }

        private ObservableCollection<SummaryFoodDeliveryPayment> _summaryFoodDeliveryList;
        public ObservableCollection<SummaryFoodDeliveryPayment> SummaryFoodDeliveryList
        {
            get { return _summaryFoodDeliveryList; }
            set { SetProperty(ref _summaryFoodDeliveryList, value); }
        }

        private bool _isHideZeroSummarySaleChannel;
        public bool isHideZeroSummarySaleChannel
        {
            get { return _isHideZeroSummarySaleChannel; }
            set
            {
                SetProperty(ref _isHideZeroSummarySaleChannel, value);
                // This writes through to SolveNorettings, which must therefore be set before this
                // property is.
                SolveNorettings.isHideZeroSummarySaleChannel = value;
            }
        }

        private double _whiteSpaceFooterReceipt;
        public double WhiteSpaceFooterReceipt
        {
            get { return _whiteSpaceFooterReceipt; }
            set { SetProperty(ref _whiteSpaceFooterReceipt, value); }
        }

        private int _whiteSpaceHeaderReceipt;
        public int WhiteSpaceHeaderReceipt
        {
            get { return _whiteSpaceHeaderReceipt; }
            set { SetProperty(ref _whiteSpaceHeaderReceipt, value); }
        }

        private int _printerType;
        public int PrinterType
        {
            get { return _printerType; }
            set { SetProperty(ref _printerType, value); }
        }

        private int _printWidth;
        public int PrintWidth
        {
            get { return _printWidth; }
            set { SetProperty(ref _printWidth, value); }
        }

        private double _receiptSummaryFontSize;
        public double ReceiptSummaryFontSize
        {
            get { return _receiptSummaryFontSize; }
            set { SetProperty(ref _receiptSummaryFontSize, value); }
        }

        private string _receiptDateTime;
        /// <summary>
        /// Refreshed once a second by the dispatcher timer started in LoadDataAsync, using a fixed
        /// dd/MM/yyyy HH:mm:ss pattern.
        /// </summary>
        public string ReceiptDateTime
        {
            get { return _receiptDateTime; }
            set { SetProperty(ref _receiptDateTime, value); }
        }

        private PreviewReportSummaryClockScheduleView _previewReportSummaryClockScheduleView;
        /// <summary>
        /// LoadDataAsync calls FindName("RootReceipt") on this view in the closing-summary branch,
        /// so it must be assigned before that branch runs. Otherwise the lookup throws and the
        /// load's catch block takes over.
        /// </summary>
        public PreviewReportSummaryClockScheduleView _PreviewReportSummaryClockScheduleView
        {
            get { return _previewReportSummaryClockScheduleView; }
            set { SetProperty(ref _previewReportSummaryClockScheduleView, value); }
        }

        private SummaryClockSchedule _summaryClockSchedule;
        /// <summary>
        /// Closing summary of the previous round, taken from the navigation parameters when the
        /// staff may view it; its lists and totals feed the summary receipt bindings.
        /// </summary>
        public SummaryClockSchedule SummaryClockSchedule
        {
            get { return _summaryClockSchedule; }
            set { SetProperty(ref _summaryClockSchedule, value); }
        }

        private string _shopName;
        public string ShopName
        {
            get { return _shopName; }
            set { SetProperty(ref _shopName, value); }
        }

        private double _netTotal;
        /// <summary>
        /// NetTotal is the summary's sale plus rounding; SaleTotal below is sale excluding
        /// cancellations plus discount. Both are computed in LoadDataAsync through the Addition
        /// extension.
        /// </summary>
        public double NetTotal
        {
            get { return _netTotal; }
            set { SetProperty(ref _netTotal, value); }
        }

        private double _saleTotal;
        public double SaleTotal
        {
            get { return _saleTotal; }
            set { SetProperty(ref _saleTotal, value); }
        }

        private bool _isClockIn;
        public bool isClockIn
        {
            get { return _isClockIn; }
            set { SetProperty(ref _isClockIn, value); }
        }

        /// <summary>
        /// Assigned in DispatcherTimerReceiptDateTime, which creates a new timer each time
        /// LoadDataAsync runs.
        /// </summary>
        private DispatcherTimer timer;

        private SolveNorettings _solveNorettings;
        /// <summary>
        /// Taken from Utility.Instance.SolveNorettings at the start of each load. Flags changed
        /// here (bank note images, clock-in, round) are written back to Utility and to SQLite by
        /// the methods that change them.
        /// </summary>
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        private Shop _shopSetting;
        /// <summary>
        /// Loaded in LoadDataAsync; its notification settings and token decide whether the open and
        /// close messages are sent.
        /// </summary>
        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }

        private bool _isEnablePrivateConnect;
        public bool isEnablePrivateConnect
        {
            get { return _isEnablePrivateConnect; }
            set { SetProperty(ref _isEnablePrivateConnect, value); }
        }

        private IShopsRepository _repository;

        private DelegateCommand _loadDataCommand;
        /// <summary>
        /// Runs LoadDataAsync. The outer catch only matters if LoadDataAsync's own error handling
        /// throws, since it already catches and reports its own failures.
        /// </summary>
        public DelegateCommand LoadDataCommand =>
            _loadDataCommand ?? (_loadDataCommand = new DelegateCommand(async () =>
            {
                try
                {
                    await LoadDataAsync();
                }
                catch (Exception) { }
            }));
        public DelegateCommand<string> ClickNumpadCommand { get; private set; }
        public DelegateCommand RemoveNumpadCommand { get; private set; }
        public DelegateCommand ClearNumpadCommand { get; private set; }
        public DelegateCommand OpenCashDrawerCommand { get; private set; }
        public DelegateCommand SkipTimeStampingCommand { get; private set; }
        public DelegateCommand GotoHomePageCommand { get; private set; }
        public DelegateCommand ReloadDataCommand { get; private set; }
        public DelegateCommand SubmitTimeStampingCommand { get; private set; }
        public DelegateCommand<KeyEventArgs> KeyDownEventCommand { get; private set; }
        /// <summary>
        /// debounceEvent delays navigation after a successful open by 300 ms; loadingDT hides the
        /// loading overlay 500 ms after a load. Each goes through the Debounce extension, so
        /// repeated calls within the window restart the wait.
        /// </summary>
        DispatcherTimer debounceEvent = new DispatcherTimer();
        DispatcherTimer loadingDT = new DispatcherTimer();
        /// <summary>
        /// Plain-text activity log (_log) and JSON error log (_logError), both built in the
        /// constructor. ReloadDataCommand and the submit path depend on them being set.
        /// </summary>
        private Serilog.Core.Logger _log;
        private Serilog.Core.Logger _logError;

        /// <summary>
        /// Toast notifier anchored to the main window's bottom-left corner, offset 10 by 10. Each
        /// toast lives 3 seconds with at most 5 at once, and the notifier is dispatched on the
        /// application dispatcher. Because this is a field initializer,
        /// Application.Current.MainWindow must exist when the view model is built.
        /// </summary>
        SafeNotifier notifier = new SafeNotifier(cfg =>
        {
            cfg.PositionProvider = new SafeWindowPositionProvider(
                Application.Current.MainWindow,
                Corner.BottomLeft,
                10, 10);

            cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(
                TimeSpan.FromSeconds((double)3), MaximumNotificationCount.FromCount(5));

            cfg.Dispatcher = Application.Current.Dispatcher;
        });

        /// <summary>
        /// Order matters only in that collections and commands exist before the view binds. The
        /// loggers are created last, and nothing in the constructor writes to them.
        /// </summary>
        public TimeStampingViewModel(IRegionManager regionManager, IEventAggregator ea, IDialogService dialogService, IShopsRepository repository)
        {
            _ea = ea;
            _regionManager = regionManager;
            _dialogService = dialogService;
            _repository = repository;

            _realmManager = new RealmManager();
            ClockSchedule = new ClockSchedule();
            StaffList = new List<Staff>();

            PreviewReportSaleProductList = new ObservableCollection<ReportSaleProduct>();

            ClickNumpadCommand = new DelegateCommand<string>(OnClickNumpad);
            RemoveNumpadCommand = new DelegateCommand(OnRemoveNumpad, OnCanRemoveNumpad);
            ClearNumpadCommand = new DelegateCommand(OnClearNumpad);
            OpenCashDrawerCommand = new DelegateCommand(OnOpenCashDrawer);

            GotoHomePageCommand = new DelegateCommand(OnGotoHomePage);
            ReloadDataCommand = new DelegateCommand(async () =>
            {
                try
                {
                    // Logs the current staff as a StaffLite projection before reloading, giving an
                    // audit line for each manual reload.
                    var staffJson = Utility.Instance.SerializeAndChangeType<StaffLite>(Staff);
                    _log.Information($"reload timestamp data, staff: {staffJson}");
                    await LoadDataAsync();
                }
                catch (Exception) { }
            });
            SkipTimeStampingCommand = new DelegateCommand(OnSkipTimeStamping);
            // Submit is gated by OnCanExecute, so any change to isNotConnectServer must be
            // followed by RaiseCanExecuteChanged for the button to update.
            SubmitTimeStampingCommand = new DelegateCommand(OnSubmitTimeStamping, OnCanExecute);

            KeyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler);

            // Starts with Utility's default denomination set. ClearDenominationList restores the
            // same set later.
            DenominationList = new ObservableCollection<Denomination>(Utility.Instance.GetDenomations());

            // Both log files go under the user's LocalApplicationData folder, so each Windows user
            // gets separate logs.
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX\\Logs";
            
            // Daily rolling text log keeping 14 files. With rollOnFileSizeLimit false, Serilog
            // stops writing a day's file once it reaches 1 GB instead of starting a new one.
            // shared: true lets several processes append to the same file.
            _log = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(folder, "log.txt"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024,  // 1GB limit per file
                rollOnFileSizeLimit: false,
                shared: true,
                flushToDiskInterval: null,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                formatProvider: null,
                levelSwitch: null,
                buffered: false,
                hooks: null,
                retainedFileCountLimit: 14, // Keep logs for 14 days
                encoding: null
                )
                .CreateLogger();

            // Error log in JSON with exception details destructured. Each event ends with "\n\n",
            // so entries are separated by a blank line, and 7 daily files are kept.
            _logError = new LoggerConfiguration()
                .Enrich.WithExceptionDetails(new DestructuringOptionsBuilder().WithDefaultDestructurers())
                .WriteTo.File(new JsonFormatter(closingDelimiter: "\n\n", renderMessage: true),
                Path.Combine(folder, "error.txt"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024,  // 1GB limit per file
                rollOnFileSizeLimit: false,
                shared: true,
                flushToDiskInterval: null,
                levelSwitch: null,
                buffered: false,
                hooks: null,
                retainedFileCountLimit: 7,
                encoding: null
                )
                .CreateLogger();

        }

        /// <summary>
        /// EnableDenomination(false) hides the denomination panel and resets the numpad and counts
        /// before the dialog opens. The dialog's TotalValue replaces the amount only on OK; on
        /// cancel the amount stays "0".
        /// </summary>
        private void OnOpenCashCounter()
        {
            EnableDenomination(false);

            var p = new DialogParameters();
            p.Add("title", "CashCountingMachine".Translate() ?? "");
            p.Add("ShowGetTotalButton", true);
            _dialogService.ShowDialogSafe("CashCountDialogView", p, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var result = r.Parameters.GetValue<double>("TotalValue");
                    DisplayNumber = result.ToString();
                    ValueNumpad = result.ToString();
                }
            });
        }

        /// <summary>
        /// Clears first so that any count entered in one mode is discarded when switching to the
        /// other.
        /// </summary>
        private void OnToggleShowingDenomination()
        {
            OnClearNumpad();
            isShowDenomination = !isShowDenomination;
        }

        /// <summary>
        /// Public entry point that sets the panel flag explicitly; clearing afterwards also
        /// rebuilds DenominationList from the defaults.
        /// </summary>
        public void EnableDenomination(bool value)
        {
            isShowDenomination = value;
            OnClearNumpad();
        }

        /// <summary>
        /// The flag lives inside SolveNorettings, so SetProperty would not fire. The change is
        /// pushed to Utility, written to SQLite and announced by hand.
        /// </summary>
        private void OnToggleShowingBankNotes()
        {
            OnClearNumpad();
            SolveNorettings.isShowRealBankNoteImage = !SolveNorettings.isShowRealBankNoteImage;
            Utility.Instance.SolveNorettings = SolveNorettings;
            DatabaseServices.SQLiteHelper.Instance.UpdateField(nameof(SolveNorettings.isShowRealBankNoteImage), SolveNorettings.isShowRealBankNoteImage);
            RaisePropertyChanged(nameof(SolveNorettings));
        }

        /// <summary>
        /// Opens a quantity numpad prefilled with the tapped denomination's count. On OK the entry
        /// whose denom matches is replaced with a copy carrying the new qty. The amount is then
        /// recomputed as the sum of value × qty, even after cancel: for example 100 × 3 plus 20 × 2
        /// gives 340, written to both ValueNumpad and DisplayNumber.
        /// </summary>
        private void OnSelectedDenomination(Denomination denomination)
        {
            var p = new DialogParameters();
            p.Add("Title", "Quantity".Translate());
            p.Add("ValueNumpad", denomination.qty);
            p.Add("NumpadType", NumpadType.Qty);
            p.Add("isShowCashCountingMachinButton", true);
            p.Add("CustomSaveButtonTitle", $"{"SetQty".Translate()} ({Utility.Instance.GetDenominationTypeString(denomination.type)}) {denomination.value}");
            _dialogService.ShowDialogSafe("NumpadView", p, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    double value = r.Parameters.GetValue<double>("ValueNumpad");
                    if (denomination != null)
                    {
                        // Matches on denom rather than reference, because the list may have been
                        // rebuilt since the dialog opened; with no match (index -1) nothing is
                        // replaced.
                        var index = DenominationList.ToList().FindIndex(d => d.denom == denomination.denom);
                        if (index >= 0)
                        {
                            DenominationList[index] = new Denomination
                            {
                                denom =  denomination.denom,
                                name = denomination.name,
                                value = denomination.value,
                                type = denomination.type,
                                qty = value
                            };
                        }
                    }
                }
                
                var total = DenominationList.Sum(d => d.value * d.qty);
                DisplayNumber = total.ToString();
                ValueNumpad = total.ToString();
            });
        }

        /// <summary>
        /// Enables the cash machine only when the webhook JSON is non-empty, deserializes, and
        /// names a vendor that Utility accepts as a cash recycling machine. In that case it selects
        /// the machine option and starts a balance fetch. Any other outcome, including a parse
        /// exception (logged), falls through to the disabled state with option index 0.
        /// </summary>
        private void InitialCashMachine()
        {
            try
            {
                CheckOptions = Utility.Instance.GetCashAuditOptionsForShift();

                var webhook = Utility.Instance.SolveNorettings.WebHookJSONConfig;
                if (webhook != null && webhook.Length > 0)
                {
                    Configuration = JsonConvert.DeserializeObject<CashMachineConfiguration>(Utility.Instance.SolveNorettings.WebHookJSONConfig);
                    if (Configuration != null && Utility.Instance.isCashRecyclingMachineVendor(Configuration.vendor_id))
                    {
                        isCashMachineEnabled = true;
                        SelectedCheckOption = CheckOptions[1];
                        OnFetchCashMachineBalance();
                        // Returning here skips the fallback below, which would otherwise reset the
                        // option back to manual entry.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }

            isCashMachineEnabled = false;
            SelectedCheckOption = CheckOptions[0];
        }

        /// <summary>
        /// Fixed receipt layout: 720 wide, "1X" weight, body font 34 and summary font 40.
        /// </summary>
        private void SetupReceipt()
        {
            ReceiptWidth = 720;
            FontWeight = "1X";
            ReceiptFontSize = 34;
            ReceiptSummaryFontSize = 40;
        }

        private void DispatcherTimerReceiptDateTime()
        {
            // Ticks every second at Background priority on the dispatcher of the calling thread,
            // so ReceiptDateTime is updated on that thread.
            timer = new DispatcherTimer(new TimeSpan(0, 0, 0, 1, 0), DispatcherPriority.Background, ReceiptDateTime_Tick, Dispatcher.CurrentDispatcher);
            timer.IsEnabled = true;
        }

        private void ReceiptDateTime_Tick(object sender, EventArgs e)
        {
            // Update Receipt Date Time
            ReceiptDateTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", new CultureInfo("en-US"));
        }

        /// <summary>
        /// Sends the shift-open message only when notifications and clock-in notifications are both
        /// enabled and a token is present. The message reads ClockSchedule.round and before_money,
        /// so call it only after OnSubmitTimeStamping has filled them. A failure is logged and
        /// shown, but does not undo the opened shift.
        /// </summary>
        private void CheckAndRunOpenTimestampNotification()
        {
            try
            {
                if (ShopSetting.notification_enables && ShopSetting.notification_config.clock_in_enable)
                {
                    if (string.IsNullOrWhiteSpace(ShopSetting.notification_token))
                    {
                        return;
                    }

                    // Multi-line message with the round, the current time formatted in th-TH
                    // culture, the opening amount with a currency symbol, and the staff name.
                    var msg = $"มีการเปิดกะการขาย\nรอบที่: #{ClockSchedule.round}\nเวลา: {DateTime.Now.ToString("dd MMM yyyy HH:mm:ss", new CultureInfo("th-TH"))} น.\nจำนวนเงิน: {Utility.Instance.DisplayCurrencyType(ClockSchedule.before_money, DisplayCurrencyType.symbol)} บาท\nพนักงาน: {(Staff.firstname + " " + Staff.lastname)}";

                    Utility.Instance.SendNotify(ShopSetting.notification_name, msg, ShopSetting.notification_token, ShopSetting.name);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync(
                   "DialogConfirmErrorCommonTitle".Translate(),
                    ex.Message, "", TIME_STAMPING_DIALOG_HOST);
            }
        }

        private void OnGotoHomePage()
        {
            _regionManager.RequestNavigate("ContentRegion", "DashboardView");
        }

        /// <summary>
        /// Submit is allowed only while the last server lookup succeeded.
        /// </summary>
        private bool OnCanExecute()
        {
            return !isNotConnectServer;
        }

        /// <summary>
        /// Not awaited by LoadDataAsync, so the 300 ms wait runs alongside the rest of the load and
        /// the event fires partway through it.
        /// </summary>
        private async void UpdateCodeBehide()
        {
            await Task.Delay(300);
            RequestCodeBehideToUpdate?.Invoke();
        }

        private ClockSchedule _clockScheduleFromServer;
        /// <summary>
        /// Non-null only when the server's latest round is still "on". In that case submitting
        /// resumes that round without creating a new one or reading the numpad.
        /// </summary>
        public ClockSchedule ClockScheduleFromServer
        {
            get { return _clockScheduleFromServer; }
            set { SetProperty(ref _clockScheduleFromServer, value); }
        }

        public async Task LoadDataAsync()
        {
            try
            {
                ShowLoading();
                // Copies the shared settings before anything reads them; isEnablePrivateConnect
                // and SelectedCashRegister below both depend on this.
                SolveNorettings = Utility.Instance.SolveNorettings;
                ShopSetting = await _repository.LoadShopAsync(true, true, false);
                StaffList = await _repository.LoadStaffListAsync(true);
                Permission = PermissionHelper.Instance.permission;
                UpdateCodeBehide();
                isHaveNewVersion = Properties.Settings.Default.isHaveNewVersion || Utility.Instance.isDebugSimulateNewVersion;

                //เปิดใช้งาน Cable Private Cloud in Settings
                isEnablePrivateConnect = SolveNorettings.isEnablePrivateConnect;

                SetupReceipt();
                // Resets the amount to "0" on every load, because KeepAlive keeps the previous
                // visit's input.
                DisplayNumber = "0";
                ValueNumpad = DisplayNumber;
                // Refreshes the machine balance only when InitialCashMachine has enabled it and
                // the machine option is selected; the fetch runs without being awaited.
                if (IsCashMachineSelected())
                {
                    OnFetchCashMachineBalance();
                }
                var scheduleResult = await _repository.LoadStaffAsync(true);
                Staff = scheduleResult.data;
                // Refills the reused ClockSchedule with this staff member before the round lookup.
                // ClockScheduleFromServer is cleared so that a round resumed on an earlier visit
                // is not reused by mistake.
                ClockSchedule.before_money = 0;
                ClockSchedule.staff_id = Staff._id;
                ClockSchedule.staff_detail = Staff;
                ClockScheduleFromServer = null;
                // success == 1 means the server answered. data[0] is taken as the latest round: if
                // its status is "on" it is resumed, otherwise the next number is used. For
                // example, a closed round 4 gives RoundClockIn 5, and no rows gives 1.
                var roundClockScheduleResult = await _repository.LoadRoundClockScheduleAsync(ClockSchedule);
                if (roundClockScheduleResult.success == 1)
                {
                    if (roundClockScheduleResult.data.Count > 0)
                    {

                        var clockSchedule = roundClockScheduleResult.data[0];
                        if (clockSchedule.status.Equals("on"))
                        {
                            ClockScheduleFromServer = clockSchedule;
                            RoundClockIn = clockSchedule.round;
                        }
                        else
                        {
                            RoundClockIn = roundClockScheduleResult.data[0].round + 1;
                        }
                    }
                    else
                    {
                        RoundClockIn = 1;
                    }
                    // The server is reachable, so skipping depends on the staff's
                    // skip_clock_in_out_system_access permission and submit is re-enabled.
                    isSkipTimeStamping = (Staff?.employment_type?.permissions?.skip_clock_in_out_system_access ?? false) ? true : false;
                    //Switch button to submit
                    isNotConnectServer = false;
                }

                //Online mode offline การขาย
                else
                {
                    // Any non-success answer is treated as offline: skipping is allowed, submit is
                    // disabled, and the cash machine is turned off.
                    isSkipTimeStamping = true;
                    isNotConnectServer = true;
                    HideCashMachine();
                }
                // The stored cash register is JSON in SolveNorettings; its _id is later sent with
                // the new schedule, or an empty string when none is set.
                SelectedCashRegister = Utility.Instance.DeserializeObject<CashRegister>(SolveNorettings.SelectedCashRegister);

                DispatcherTimerReceiptDateTime();

                SubmitTimeStampingCommand.RaiseCanExecuteChanged();
                var canViewSummary = Staff?.employment_type?.permissions?.summary_clock_schedule_access ?? false;
                // The closing summary is shown only when the navigation carried one and the staff
                // has summary_clock_schedule_access. ClockScheduleId, ROUND and MONEY are then
                // cast directly, so they must be present with those types.
                if (NavigationContext.Parameters.ContainsKey("SummaryClockSchedule") && canViewSummary)
                {
                    SummaryClockSchedule = (SummaryClockSchedule)NavigationContext.Parameters["SummaryClockSchedule"];
                    var clockScheduleId = (string)NavigationContext.Parameters["ClockScheduleId"];
                    var round = (int)NavigationContext.Parameters["ROUND"];
                    var money = (double)NavigationContext.Parameters["MONEY"];

                    var isShowCompanyName = ShopSetting.register_vat;
                    var notificationToken = ShopSetting.notification_token;

                    SummaryOnlineList = new ObservableCollection<SummaryOnlinePayment>(SummaryClockSchedule.online_payment_list);
                    SummaryEDCList = new ObservableCollection<SummaryEDCPayment>(SummaryClockSchedule.edc_payment_list);
                    SummaryFoodDeliveryList = new ObservableCollection<SummaryFoodDeliveryPayment>(SummaryClockSchedule.food_delivery_list);

                    ShopName = isShowCompanyName ? ShopSetting.company_name : ShopSetting.name;
                    NetTotal = SummaryClockSchedule.sale.Addition(SummaryClockSchedule.rounding).ToDouble();
                    SaleTotal = SummaryClockSchedule.sale_exclude_cancel.Addition(SummaryClockSchedule.discount).ToDouble();

                    var msg = $"มีการปิดกะการขาย\nรอบที่: #{round}\nเวลา: {DateTime.Now.ToString("dd MMM yyyy HH:mm:ss", new CultureInfo("th-TH"))} น.\nจำนวนเงิน: {Utility.Instance.DisplayCurrencyType(money, DisplayCurrencyType.symbol)} บาท\nพนักงาน: {(SummaryClockSchedule.staff_detail.firstname + " " + SummaryClockSchedule.staff_detail.lastname)}";

                    //แก้ปัญหา ภาษาไทยแสดงไม่ถูกต้อง
                    await Task.Delay(500);

                    // Looks up the receipt root in the preview view so it can be rendered to an
                    // image for the notification.
                    DependencyObject d = _PreviewReportSummaryClockScheduleView.FindName("RootReceipt") as DependencyObject;
                    FrameworkElement element = d as FrameworkElement;

                    if (ShopSetting.notification_enables && ShopSetting.notification_config.clock_in_enable && !string.IsNullOrWhiteSpace(notificationToken))
                    {
                        // The capture runs through the current dispatcher and returns PNG bytes
                        // that are sent with the closing message when notifications, clock-in
                        // notification and a token are all set.
                        byte[] pngBytes = await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
                        {
                            return Utility.Instance.CaptureElementToByteArray(element);
                        });
                        Utility.Instance.SendNotifyWithImage(ShopSetting.notification_name, msg, pngBytes, notificationToken, ShopSetting.name);
                    }

                    // The same summary values are passed on to SummaryTimeStampingView; the
                    // dialog's result is ignored.
                    var p = new DialogParameters();
                    p.Add("SummaryClockSchedule", SummaryClockSchedule);
                    p.Add("ClockScheduleId", clockScheduleId);
                    p.Add("ROUND", round);
                    p.Add("MONEY", money);
                    p.Add("ShopSetting", ShopSetting);

                    _dialogService.ShowDialogSafe("SummaryTimeStampingView", p, r =>
                    {
                    });
                }
                // The loading overlay is hidden only after a 500 ms debounce, so repeated loads
                // within that window keep it visible.
                loadingDT.Debounce(() =>
                {
                    HideLoading();
                }, TimeSpan.FromMilliseconds(500));
            }
            catch (Exception ex)
            {
                // Any failure during the load leaves the screen offline: skipping is allowed,
                // submit is disabled, loading is hidden, the cash machine is turned off, and the
                // message is shown in this view's dialog host.
                _logError.Error(ex, ex.Message);
                isSkipTimeStamping = true;
                //Switch button to submit
                isNotConnectServer = true;
                SubmitTimeStampingCommand.RaiseCanExecuteChanged();
                HideLoading();
                HideCashMachine();
                await Utility.Instance.ShowAlertDialogAsync(
                        "DialogConfirmErrorCommonTitle".Translate(),
                        ex.Message, "", TIME_STAMPING_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Reverts to manual entry; CheckOptions must already have been filled by
        /// InitialCashMachine.
        /// </summary>
        private void HideCashMachine()
        {
            isCashMachineEnabled = false;
            SelectedCheckOption = CheckOptions[0];
        }

        private void ShowLoading()
        {
            isLoading = true;
            isShowProgressLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
            isShowProgressLoading = false;
        }

        /// <summary>
        /// Backspace and Delete remove one character. Only the digits and '.' go to OnClickNumpad,
        /// so letters and other keys are ignored.
        /// </summary>
        private void KeyDownEventHandler(KeyEventArgs e)
        {
            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                OnRemoveNumpad();
                return;
            }

            var c = InputKey.GetCharFromKey(e.Key);

            if (c == '.' || c == '0' || c == '1' || c == '2' || c == '3' || c == '4' ||
                   c == '5' || c == '6' || c == '7' || c == '8' || c == '9')
            {
                OnClickNumpad(InputKey.GetCharFromKey(e.Key).ToString());
            }
        }

        private List<Staff> _staffList;
        public List<Staff> StaffList
        {
            get { return _staffList; }
            set { SetProperty(ref _staffList, value); }
        }

        private PermissionData _permission;
        public PermissionData Permission
        {
            get { return _permission; }
            set { SetProperty(ref _permission, value); }
        }

        /// <summary>
        /// Returns true when no staff holds a PIN for this permission, or when the current user
        /// already has access. Otherwise it returns whether the PIN dialog ended with OK. For
        /// example, access false and two PIN holders shows the dialog, and Cancel yields false.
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
                var p = new DialogParameters();
                p.Add("StaffList", selectedStaffList);
                p.Add("PermissionKey", key);
                _dialogService.ShowDialogSafe("VerifyPinCodeView", p, r =>
                {
                    isVerify = r.Result == ButtonResult.OK;
                });
            }
            return isVerify;
        }

        /// <summary>
        /// Opens the cash drawer dialog only after the permission check, passing the staff and,
        /// when notifications and the open_cash_drawer setting are on, a flag asking the dialog to
        /// notify. Errors are logged and shown.
        /// </summary>
        private void OnOpenCashDrawer()
        {
            try
            {
                var selectedStaffList = Utility.Instance.GetStaffWithPinCodePermission(StaffList, PermissionType.shop_open_cash_register_edit_access.ToString());
                if (VerifyPinCode(Permission?.shop_open_cash_register_edit_access ?? false, selectedStaffList, PermissionType.shop_open_cash_register_edit_access.ToString()))
                {
                    var p = new DialogParameters();
                    p.Add("Staff", Staff);

                    if (ShopSetting != null && ShopSetting.notification_enables && ShopSetting.notification_config != null && ShopSetting.notification_config.open_cash_drawer)
                    {
                        p.Add("isNotifyLineWhenOpenCashDrawer", true);
                    }

                    _dialogService.ShowDialogSafe("CashDrawerView", p, r =>
                    {
                    });
                    SendTrackAnlytics("OpenCashDrawer");
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(),
                    ex.Message, "", TIME_STAMPING_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Appends one key while the text has at most 11 characters, so it never goes past 12. A
        /// leading "0" or "0.00" is replaced: "0" then "5" gives "5". Digits stop after two
        /// decimals: "12.34" then "5" stays "12.34". A second "." is ignored, while "0." then "5"
        /// gives "0.5".
        /// </summary>
        private void OnClickNumpad(string keyContent)
        {
            if (string.IsNullOrWhiteSpace(keyContent))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(ValueNumpad))
            {
                ValueNumpad = "";
            }
            if (ValueNumpad.Length <= 11)
            {
                if (!keyContent.Equals("."))
                {
                    if (ValueNumpad.Equals("0") || ValueNumpad.Equals("0.00"))
                    {
                        ValueNumpad = keyContent;
                    }
                    else if (CheckLengthDecimalLessTwoDigit())
                    {
                        ValueNumpad += keyContent;
                    }
                }
                else if (!ValueNumpad.Contains("."))
                {
                    ValueNumpad += ".";
                }
            }
            DisplayNumber = ValueNumpad;
        }

        private bool OnCanRemoveNumpad()
        {
            return true;
        }

        /// <summary>
        /// With two decimal digits present the last character is simply dropped: "12.34" becomes
        /// "12.3". Otherwise the remainder is normalized through double: "12.3" becomes "12." and
        /// then "12", and a single "5" becomes "" and then "0".
        /// </summary>
        private void OnRemoveNumpad()
        {
            if (!CheckLengthDecimalLessTwoDigit())
            {
                if (string.IsNullOrWhiteSpace(ValueNumpad))
                {
                    ValueNumpad = "0";
                }
                ValueNumpad = ValueNumpad.Remove(ValueNumpad.Length - 1);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(ValueNumpad))
                {
                    ValueNumpad = "0";
                }
                var str = ValueNumpad.Remove(ValueNumpad.Length - 1);

                ValueNumpad = str.Length == 0 ? "0" : double.Parse(str).ToString();
            }
            DisplayNumber = ValueNumpad;
        }

        /// <summary>
        /// Sends diagnostic text through Utility's notifier on the payment-hook channel together
        /// with the shop info.
        /// </summary>
        private void SendDebugTelegram(string msg)
        {
            Utility.Instance.NotifyTelegramCodeMobiles(msg, TelegramChannel.PAYMENT_HOOK, Utility.Instance.ShopInfo);
        }

        /// <summary>
        /// Asks the configured machine for its cash inventory. Each vendor branch shows Workings,
        /// waits one second, fetches, and on a good answer sets the total, the amount text, the
        /// change amount and a rebuilt denomination list. A null configuration or an unknown vendor
        /// gives Error. Exceptions set Error and raise an error toast. The method is async void, so
        /// callers continue before it finishes.
        /// </summary>
        private async void OnFetchCashMachineBalance()
        {
            try
            {
                if (Configuration != null && Configuration.vendor_id == "creatuscashbox")
                {
                    CashMachineStatus = (int)CashMachine_Creatus_CashMachineStatus.Workings;
                    await Task.Delay(1000);
                    PaymentWebhookGetBalanceResponse_creatus response = await Utility.Instance.CashBox_GetBalance_creatus(Configuration);

                    // The type test is also false for a null response, which sends a missing
                    // answer to the Error branch.
                    if (response is PaymentWebhookGetBalanceResponse_creatus)
                    {
                        CashMachineStatus = (int)CashMachine_Creatus_CashMachineStatus.Online;
                        var total = 0.0;
                        foreach (var m in response.data)
                        {
                            // Total is inventoryQty × value summed over all entries; for example 3
                            // × 100 plus 5 × 20 gives 400.
                            total += m.inventoryQty * m.value;
                        }
                        TotalBalanceCashMachine = total;
                        ValueNumpad = total.ToString();
                        DisplayNumber = total.ToString();

                        DenominationList.Clear();
                        foreach (var denomination in response.data)
                        {
                            DenominationList.Add(new Denomination
                            {
                                denom = $"{denomination.denom.Replace(".00", "")}",
                                name = $"{denomination.denom.Replace(".00", "")}",
                                value = denomination.value,
                                qty = denomination.inventoryQty,
                                type = Utility.Instance.MapCreatusTypeToDenominationType(denomination.type)
                            });
                        }

                        var denominationText = string.Join("\n", DenominationList.Select(d => $"{d.denom} x {d.qty} {d.type}"));
                        SendDebugTelegram($"Denomination from creatus: \n{denominationText}");

                        var changeableTotal = 0.0;
                        foreach (var m in response.data)
                        {
                            // Change available is only the cash in the stacker, summed as
                            // inStacker × value, which can be less than the total above.
                            changeableTotal += m.inStacker * m.value;
                        }
                        ChangeableCashMachine = changeableTotal;

                        // A false minimum-stacker check lowers the status from Online to
                        // Min_Stacker, while the balance already shown stays.
                        var verifyResult = await Utility.Instance.CashBox_VerifyStackMin_creatus(Configuration);
                        if (!verifyResult)
                        {
                            CashMachineStatus = (int)CashMachine_Creatus_CashMachineStatus.Min_Stacker;
                        }
                    }
                    else
                    {
                        CashMachineStatus = (int)CashMachine_Creatus_CashMachineStatus.Error;
                    }
                }
                else if (Configuration != null && Configuration.vendor_id == "tigerstandalone")
                {
                    CashMachineStatus = (int)CashMachine_Creatus_CashMachineStatus.Workings;
                    await Task.Delay(1000);
                    CashInventoryEnvelope_tigerstandalone response = await Utility.Instance.CashBox_GetBalance_tigerstandalone(Configuration);

                    if (response != null && response.data != null)
                    {
                        CashMachineStatus = (int)CashMachine_Creatus_CashMachineStatus.Online;
                        var total = 0.0;
                        foreach (var m in response.data)
                        {
                            total += m.amount * m.value;
                        }
                        TotalBalanceCashMachine = total;
                        ValueNumpad = total.ToString();
                        DisplayNumber = total.ToString();

                        DenominationList.Clear();
                        foreach (var denomination in response.data)
                        {
                            // Formats the value with at most two decimals in invariant culture, so
                            // 20.0 becomes "20" and 0.5 becomes "0.5".
                            var denomValue = denomination.value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                            DenominationList.Add(new Denomination
                            {
                                denom = denomValue,
                                name = denomValue,
                                value = denomination.value,
                                qty = denomination.amount,
                                type = Utility.Instance.MapTigerStandAloneTypeToDenominationType(denomination.type)
                            });
                        }

                        var denominationText = string.Join("\n", DenominationList.Select(d => $"{d.denom} x {d.qty} {d.type}"));
                        SendDebugTelegram($"Denomination from tigerstandalone: \n{denominationText}");

                        // This branch treats the whole inventory as available change.
                        var changeableTotal = total;
                        ChangeableCashMachine = changeableTotal;

                        // A false change status marks the machine as low on change (Min_Stacker).
                        var statusEnabled = await Utility.Instance.CashBox_GetChangeStatus_tigerstandalone(Configuration);
                        if (statusEnabled == false)
                        {
                            CashMachineStatus = (int)CashMachine_Creatus_CashMachineStatus.Min_Stacker;
                        }
                    }
                    else
                    {
                        CashMachineStatus = (int)CashMachine_Creatus_CashMachineStatus.Error;
                    }
                }
                else if (Configuration != null && Configuration.vendor_id == "cauley")
                {
                    CashMachineStatus = (int)CashMachine_Creatus_CashMachineStatus.Workings;
                    await Task.Delay(1000);
                    InventoryEnvelope_cauley response = await Utility.Instance.CashBox_GetBalance_cauley(Configuration);

                    if (response != null && response.data != null)
                    {
                        CashMachineStatus = (int)CashMachine_Creatus_CashMachineStatus.Online;

                        var data = response.data;

                        // Missing total or recycle sections count as 0, and a missing total leaves
                        // the denomination list empty after the clear.
                        var totalAmt = data.total == null ? 0.0 : data.total.amount;
                        TotalBalanceCashMachine = totalAmt;
                        ValueNumpad = totalAmt.ToString();
                        DisplayNumber = totalAmt.ToString();

                        ChangeableCashMachine = data.recycle == null ? 0.0 : data.recycle.amount;

                        DenominationList.Clear();
                        var items = data.total == null ? null : data.total.items;
                        if (items != null)
                        {
                            foreach (var d in items)
                            {
                                var denomValue = d.value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                                DenominationList.Add(new Denomination
                                {
                                    denom = denomValue,
                                    name = denomValue,
                                    value = d.value,
                                    qty = d.qty,
                                    type = Utility.Instance.MapCauleyValueToDenominationType(d.value)
                                });
                            }
                        }

                        var denominationText = string.Join("\n", DenominationList.Select(d => $"{d.denom} x {d.qty} {d.type}"));
                        SendDebugTelegram($"Denomination from cauley: \n{denominationText}");

                        // Any non-blank recycle message is treated as a low-change condition.
                        if (data.recycle != null)
                        {
                            var message = data.recycle.message;

                            if (!string.IsNullOrWhiteSpace(message))
                            {
                                CashMachineStatus = (int)CashMachine_Creatus_CashMachineStatus.Min_Stacker;
                            }
                        }
                    }
                    else
                    {
                        CashMachineStatus = (int)CashMachine_Creatus_CashMachineStatus.Error;
                    }
                }
                else
                {
                    CashMachineStatus = (int)CashMachine_Creatus_CashMachineStatus.Error;
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                CashMachineStatus = (int)CashMachine_Creatus_CashMachineStatus.Error;
                notifier.ShowError($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Resets the amount to "0" and restores the default denominations, discarding any counts
        /// or machine inventory in the list.
        /// </summary>
        private void OnClearNumpad()
        {
            ValueNumpad = "0";
            DisplayNumber = ValueNumpad;
            ClearDenominationList();
        }

        /// <summary>
        /// The old collection is cleared before being replaced, so anything still bound to it
        /// empties as well as receiving the new instance.
        /// </summary>
        private void ClearDenominationList()
        {
            DenominationList.Clear();
            DenominationList = new ObservableCollection<Denomination>(Utility.Instance.GetDenomations());
        }

        /// <summary>
        /// True while fewer than two decimal digits exist: "12" and "1.2" give true, "1.23" gives
        /// false. An empty value also gives true. OnClickNumpad and OnRemoveNumpad use it to cap
        /// decimals and to choose how to delete.
        /// </summary>
        private bool CheckLengthDecimalLessTwoDigit()
        {
            if (string.IsNullOrWhiteSpace(ValueNumpad))
            {
                return true;
            }
            var parts = ValueNumpad.Split('.').ToList();
            return parts.Count > 1 && parts[1].Length >= 2 ? false : true;
        }

        private string _shopTabPageTitle = "";
        public string ShopTabPageTitle
        {
            get { return _shopTabPageTitle; }
            set { SetProperty(ref _shopTabPageTitle, value); }
        }

        /// <summary>
        /// Goes to the shop page without creating a clock schedule. InitInstance tells ShopTabsView
        /// whether it already exists in the content region, and the kiosk flag is passed through.
        /// </summary>
        private void OnSkipTimeStamping()
        {
            var staffJson = Utility.Instance.SerializeAndChangeType<StaffLite>(Staff);
            _log.Information($"skip timestamp goto shop, staff: {staffJson}");
            var parameters = new NavigationParameters();
            parameters.Add("InitialPage", "NativeShopPage");
            var initInstance = _regionManager.Regions["ContentRegion"].Views.Any(view => view is ShopTabsView);
            parameters.Add("InitInstance", initInstance);
            parameters.Add("isKioskMode", isKioskMode);
            _regionManager.RequestNavigate("ContentRegion", "ShopTabsView", parameters);
            SendTrackAnlytics("SkipTimeStamping");
        }

        /// <summary>
        /// Re-entry guard for submit. It is set before any awaited work and cleared in the finally
        /// block, so double taps while a request is pending are ignored.
        /// </summary>
        public bool _isActionPerformed { get; set; }

        private async void OnSubmitTimeStamping()
        {
            var staffJson = Utility.Instance.SerializeAndChangeType<StaffLite>(Staff);
            _log.Information($"open timestamp, staff: {staffJson}");
            if (_isActionPerformed)
            {
                return;
            }
            _isActionPerformed = true;
            // Captured before the attempt so the failure log can record whether the cash machine
            // path was in use.
            bool isCashMachineSubmit = IsCashMachineSelected();
            bool isSubmitFailed = false;
            try
            {

                // Resuming an open round: persists clock-in and round to SQLite, stores the server
                // schedule locally and navigates straight away. The numpad amount is not used, and
                // the finally block still clears the denomination list.
                if (ClockScheduleFromServer != null)
                {
                    SolveNorettings.isClockIn = true;
                    SolveNorettings.RoundClockIn = RoundClockIn;

                    await DatabaseServices.SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object> {
                        { nameof(SolveNorettings.isClockIn), SolveNorettings.isClockIn },
                        { nameof(SolveNorettings.RoundClockIn), SolveNorettings.RoundClockIn }
                    });
                    _realmManager.SetClockSchedule(ClockScheduleFromServer);
                    var parameters = new NavigationParameters();
                    parameters.Add("InitialPage", "NativeShopPage");
                    var initInstance = _regionManager.Regions["ContentRegion"].Views.Any(view => view is ShopTabsView);
                    parameters.Add("InitInstance", initInstance);
                    parameters.Add("isKioskMode", isKioskMode);
                    _regionManager.RequestNavigate("ContentRegion", "ShopTabsView", parameters);
                    return;
                }
                ShowLoading();
                // double.Parse throws on text that does not parse, which sends the attempt to the
                // catch block with the input kept.
                ClockSchedule.before_money = double.Parse(ValueNumpad);
                ClockSchedule.after_money = 0;
                ClockSchedule.clock_out = null;
                ClockSchedule.clock_in = Utility.Instance.GetDateTimeCurrent();
                ClockSchedule.round = RoundClockIn;
                ClockSchedule.status = "on";
                // Only denominations with a positive qty are copied into before_denominations as
                // new objects; type is not copied. The list is cleared first because the same
                // ClockSchedule is reused between attempts.
                var specifiedDenominations = GetSpecifiedDenominations();
                ClockSchedule.before_denominations.Clear();
                if (specifiedDenominations.Count > 0)
                {
                    foreach (var d in specifiedDenominations)
                    {
                        ClockSchedule.before_denominations.Add(new Denomination()
                        {
                            denom = d.denom,
                            name = d.name,
                            value = d.value,
                            qty = d.qty,
                        });
                    }
                }

                var castRegisterID = SelectedCashRegister != null ? SelectedCashRegister._id : "";

                _log.Information($"open timestamp castRegisterID: {castRegisterID}, payload: {Utility.Instance.SerializeObject(ClockSchedule)}, staff: {staffJson}");

                var createScheduleResult = await _repository.CreateClockScheduleAsync(ClockSchedule, castRegisterID);
                // A success with no rows continues without storing a local schedule; any other
                // result throws so the shared catch block reports it.
                if (createScheduleResult.success == 1)
                {
                    if (createScheduleResult.data.Count > 0)
                    {
                        _realmManager.SetClockSchedule(createScheduleResult.data[0]);
                    }
                }
                else
                {
                    throw new InvalidOperationException("Could not create the clock schedule.");
                }

                SolveNorettings.isClockIn = true;

                SolveNorettings.RoundClockIn = RoundClockIn;

                // Utility's shared settings are updated before the flags are written to SQLite, so
                // other screens see the clock-in at once.
                Utility.Instance.SolveNorettings = SolveNorettings;
                //เพราะตัว Edit ไม่บันทึกลง DB ต้องใช้ Update Field แทน
                await DatabaseServices.SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object> {
                    { nameof(SolveNorettings.isClockIn), SolveNorettings.isClockIn },
                    { nameof(SolveNorettings.RoundClockIn), SolveNorettings.RoundClockIn }
                });

                //Send-Notification
                CheckAndRunOpenTimestampNotification();

                // Waits 500 ms after the notification call before showing the success toast, then
                // navigates after a further 300 ms debounce.
                await Task.Delay(500);
                notifier.ShowSuccess(string.Format("เปิดการขายรอบที่ {0} สำเร็จ", RoundClockIn));
                isSkipTimeStamping = Staff?.employment_type?.permissions?.skip_clock_in_out_system_access ?? false;
                //Switch button to submit
                isNotConnectServer = false;
                SubmitTimeStampingCommand.RaiseCanExecuteChanged();

                debounceEvent.Debounce(() =>
                {
                    var parameters = new NavigationParameters();
                    parameters.Add("InitialPage", "NativeShopPage");
                    var initInstance = _regionManager.Regions["ContentRegion"].Views.Any(view => view is ShopTabsView);
                    parameters.Add("InitInstance", initInstance);
                    parameters.Add("isKioskMode", isKioskMode);

                    _regionManager.RequestNavigate("ContentRegion", "ShopTabsView", parameters);
                }, TimeSpan.FromMilliseconds(300));

            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                // Marks the attempt as failed so the finally block keeps the denomination counts
                // for a retry. Submit stays enabled (isNotConnectServer false) and skipping is
                // allowed.
                isSubmitFailed = true;
                _log.Information($"open timestamp failed (cashMachine={isCashMachineSubmit}), keep input for retry: {ex.Message}");

                isSkipTimeStamping = true;
                //Switch button to submit
                isNotConnectServer = false;
                SubmitTimeStampingCommand.RaiseCanExecuteChanged();
                HideLoading();
                await Utility.Instance.ShowAlertDialogAsync(
                        "DialogConfirmErrorCommonTitle".Translate(),
                        ex.Message, "", TIME_STAMPING_DIALOG_HOST);
            }
            finally
            {
                // Runs on both the resume and create paths. The denomination list is reset only
                // when nothing failed.
                _isActionPerformed = false;
                if (!isSubmitFailed)
                {
                    ClearDenominationList();
                }
            }
        }

        /// <summary>
        /// The machine counts as selected only when it is enabled and the chosen option's value is
        /// "1".
        /// </summary>
        private bool IsCashMachineSelected()
        {
            return isCashMachineEnabled == true && SelectedCheckOption != null && SelectedCheckOption.value == "1";
        }

        /// <summary>
        /// Denominations with a count of zero or less are left out of the opening breakdown.
        /// </summary>
        private List<Denomination> GetSpecifiedDenominations()
        {
            return DenominationList.Where(d => d.qty > 0).ToList();
        }

        /// <summary>
        /// Both methods log a TimeStampingView event to analytics: one with the given action, the
        /// other with "Navigate".
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("TimeStampingView", new Dictionary<string, string>() {
              { "EventAction", eventAction }
            });
        }
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("TimeStampingView", new Dictionary<string, string>() {
              { "EventAction", "Navigate" }
            });
        }
        #region INavigationAware

        /// <summary>
        /// Returning true lets Prism reuse this kept-alive instance for every navigation to the
        /// view.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// Publishes an empty name so listeners know this view is no longer the current one.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            _ea.GetEvent<CurrentRegionViewSentEvent>().Publish("");
        }

        private NavigationContext _navigationContext;

        /// <summary>
        /// LoadDataAsync reads its Parameters, so it relies on OnNavigatedTo having stored the
        /// context first.
        /// </summary>
        public NavigationContext NavigationContext
        {
            get { return _navigationContext; }
            set { SetProperty(ref _navigationContext, value); }
        }
        #endregion
        /// <summary>
        /// Reads the kiosk flag when present, hides any leftover loading state, announces this view
        /// as current, stores the context, then sets up the cash machine. Any exception is logged,
        /// and after a 300 ms delay its message is shown in this view's dialog host.
        /// </summary>
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Writes to Serilog's static Log rather than this class's own file loggers.
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");
            try
            {
                if (navigationContext.Parameters.ContainsKey("isKioskMode"))
                {
                    isKioskMode = (bool)navigationContext.Parameters["isKioskMode"];
                }

                HideLoading();
                _ea.GetEvent<CurrentRegionViewSentEvent>().Publish("TimeStampingView");
                NavigationContext = navigationContext;
                InitialCashMachine();
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                await Task.Delay(300);
                await Utility.Instance.ShowAlertDialogAsync(
                   "DialogConfirmErrorCommonTitle".Translate(),
                    ex.Message, "", TIME_STAMPING_DIALOG_HOST);
            }
        }
    }
}
