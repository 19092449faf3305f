/*
 * Runs the sell-on-credit dialog. It pages through credit invoices fetched from the repository for
 * a computed date window, and lets the user pay outstanding balances, preview or print the related
 * documents, cancel a bill, reorder it or copy its summary to the clipboard. Changes to the
 * filter, search text, page size, dates or page all reset or move CurrentPage and call LoadData,
 * which turns the choice into a window running from 17:00:00 to 16:59:59, sends it with the page
 * settings and replaces SellOnCreditList. A version counter lets only the newest LoadData call
 * apply its result, and TrackRecentPayments compares installment balances between loads to flag
 * rows that just received money. OnDialogOpened fills settings and lists and starts the first
 * loads and the recent-payment timer; OnDialogClosed unsubscribes, stops the timer and blocks
 * later refreshes.
 */
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using Serilog.Exceptions;
using System;
using Prism.Commands;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Prism dialog view model. Prism calls the IDialogAware members OnDialogOpened, CanCloseDialog
    /// and OnDialogClosed, and this class closes itself by raising RequestClose, either directly or
    /// through SafeRequestClose. Bindable properties use SetProperty, so the view is notified only
    /// when a value actually changes.
    /// </summary>
    public class SellOnCreditViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Name of the dialog host used by the alerts this class raises, including those shown by
        /// PaymentRequestIdFlow. The clipboard confirmation is the one alert sent to
        /// "RootDialogHost" instead.
        /// </summary>
        private const string SELL_ON_CREDIT_DIALOG_HOST = "SellOnCreditDialogHost";
        private IEventAggregator _ea;
        private IDialogService _dialogService;
        private solbeto.Services.IShopsRepository _repository;
        private RealmManager _realmManager;
        private Serilog.Core.Logger _log;
        private Serilog.Core.Logger _logError;
        /// <summary>
        /// Sent as the segment flag of every list request. The pending and complete filter commands
        /// set it to false and true.
        /// </summary>
        private bool _isDisplayOnlyCompleteTransaction;
        public bool isDisplayOnlyCompleteTransaction
        {
            get { return _isDisplayOnlyCompleteTransaction; }
            set { SetProperty(ref _isDisplayOnlyCompleteTransaction, value); }
        }
        private bool _isLoading;
        private string _searchText;
        private Staff _staffData;
        private Shop _shopSetting;
        /// <summary>
        /// The payment option lists are filled in OnDialogOpened and passed unchanged to the numpad
        /// dialog as its parameters.
        /// </summary>
        private List<BankAccount> _bankAccountList;
        private List<OnlinePayment> _onlinePaymentList;
        private bool _isEDCConnected;
        private List<EDCPayment> _edcPaymentList;
        private List<CreditCard> creditCardList;
        private List<Bank> _bankList;
        /// <summary>
        /// Key built from the completed flag, filter type, window bounds and search text of the
        /// last tracked load. When the key changes, the stored installment balances are cleared so
        /// that rows from a different query are not compared with each other.
        /// </summary>
        private string _lastTrackingContext;
        private bool _isShowShareLineButton;
        /// <summary>
        /// If the translation lookup returns null, the title falls back to an empty string.
        /// </summary>
        private string _title = "SellOnCredit".Translate() ?? "";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }
        private ObservableCollection<TaxInvoiceUsingTransactionHistory> _sellOnCreditList;
        /// <summary>
        /// Every list request sorts on the create field, newest first.
        /// </summary>
        private const string SORT_KEY = "create";
        private const string SORT_STATE = "descending";
        private List<StringData> _limitPerPageList;
        /// <summary>
        /// True from construction until the first LoadData call finishes or fails. While it is
        /// true, assigning SelectedLimitPerPage does not start a load, which keeps the
        /// constructor's default page size from firing a request.
        /// </summary>
        private bool _isInitial;
        private DateTime _startDate;
        private DateTime _endDate;
        private StringData _selectedLimitPerPage;
        /// <summary>
        /// One-based page number sent with each request. Filter, search, page-size and date changes
        /// reset it to 1 before loading.
        /// </summary>
        private int _currentPage;
        private int _total;
        /// <summary>
        /// LoadData keeps this at a minimum of 1, even when the server reports zero pages.
        /// </summary>
        private int _totalPages;
        private SolveNorettings _solveNorettings;
        private Printer _selectedPrinter;
        private PermissionData _permission;
        /// <summary>
        /// One-shot guard for SafeRequestClose. Nothing resets it, so SafeRequestClose raises
        /// RequestClose at most once per instance.
        /// </summary>
        private bool _isClosingDialog;

        /// <summary>
        /// Outcome of a credit payment. GetCreditPaymentType chooses it and
        /// ShowReceiptInvoiceSuccessDialog reads it to pick the success message.
        /// </summary>
        private enum CreditPaymentType
        {
            Installment_LastRest = 0,
            Installment_NotLastRest = 1,
            FullPayment = 2
        }
        /// <summary>
        /// PaySellOnCreditCoreAsync writes this field and ShowReceiptInvoiceSuccessDialog reads it,
        /// so it must be set before the success dialog is built.
        /// </summary>
        private CreditPaymentType paymentType = CreditPaymentType.FullPayment;
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        public string SearchText
        {
            get { return _searchText; }
            set
            {
                // Every change, each keystroke included, starts a fresh load of page 1. LoadData's
                // version counter drops any earlier response that returns later, and the task is
                // not awaited, so failures show through LoadData's own alert.
                SetProperty(ref _searchText, value);
                CurrentPage = 1;
                string type = GetFilterType(SelectedFilterSellOnCredit);

                LoadData(type, true);
            }
        }

        public Staff StaffData
        {
            get { return _staffData; }
            set { SetProperty(ref _staffData, value); }
        }

        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }
        public List<BankAccount> BankAccountList
        {
            get { return _bankAccountList; }
            set
            {
                SetProperty(ref _bankAccountList, value);
            }
        }
        public List<OnlinePayment> OnlinePaymentList
        {
            get { return _onlinePaymentList; }
            set
            {
                SetProperty(ref _onlinePaymentList, value);
            }
        }
        public bool isEDCConnected
        {
            get { return _isEDCConnected; }
            set { SetProperty(ref _isEDCConnected, value); }
        }
        public List<EDCPayment> EDCPaymentList
        {
            get { return _edcPaymentList; }
            set
            {
                SetProperty(ref _edcPaymentList, value);
            }
        }
        public List<CreditCard> CreditCardList
        {
            get { return creditCardList; }
            set { SetProperty(ref creditCardList, value); }
        }
        public List<Bank> BankList
        {
            get { return _bankList; }
            set { SetProperty(ref _bankList, value); }
        }
        public bool isShowShareLineButton
        {
            get { return _isShowShareLineButton; }
            set { SetProperty(ref _isShowShareLineButton, value); }
        }
        public ObservableCollection<TaxInvoiceUsingTransactionHistory> SellOnCreditList
        {
            get { return _sellOnCreditList; }
            set { SetProperty(ref _sellOnCreditList, value); }
        }
        private ListCollectionView _sellOnCreditListCollectionView;

        public ListCollectionView SellOnCreditListCollectionView
        {
            get { return _sellOnCreditListCollectionView; }
            set { SetProperty(ref _sellOnCreditListCollectionView, value); }
        }
        private int _widthModal;

        public int WidthModal
        {
            get { return _widthModal; }
            set { SetProperty(ref _widthModal, value); }
        }
        private int _selectedFilterSellOnCredit;

        public int SelectedFilterSellOnCredit
        {
            get { return _selectedFilterSellOnCredit; }
            set
            {
                // The value is an index into GetFilterType's table. Choosing the custom range
                // resets both dates to today's midnight, which LoadData turns into a window from
                // 17:00:00 yesterday to 16:59:59 today.
                SetProperty(ref _selectedFilterSellOnCredit, value);
                CurrentPage = 1;
                string type = GetFilterType(value);
                if (type.Equals("customs"))
                {
                    StartDate = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd"));
                    EndDate = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd"));
                }

                // This is not awaited. The analytics event below is sent as soon as the request
                // has started, not when it finishes.
                LoadData(type, true);


                SendTrackAnlytics("SellOnCreditFilter " + type);
            }
        }
        private UserPackageBalancesData _packageBalance;

        public UserPackageBalancesData PackageBalance
        {
            get { return _packageBalance; }
            set { SetProperty(ref _packageBalance, value); }
        }

        private DelegateCommand _onOpenSaleOnCreditWebTab;
        /// <summary>
        /// Lazily created command that opens the web page for credit sales and then closes this
        /// dialog.
        /// </summary>
        public DelegateCommand OnOpenSaleOnCreditWebTab =>
            _onOpenSaleOnCreditWebTab ?? (_onOpenSaleOnCreditWebTab = new DelegateCommand(() =>
            {
                OnClickSaleOnCreditWebTab();
            }));

        private DelegateCommand _onClickFilterPendingStatusCommand;
        /// <summary>
        /// The pending and complete filter commands reload without the loading flag; they differ
        /// only in the segment flag they set.
        /// </summary>
        public DelegateCommand OnClickFilterPendingStatusCommand =>
            _onClickFilterPendingStatusCommand ?? (_onClickFilterPendingStatusCommand = new DelegateCommand(async () =>
            {
                await OnClickFilterPendingStatus();
            }));

        private DelegateCommand _onClickFilterCompleteStatusCommand;
        public DelegateCommand OnClickFilterCompleteStatusCommand =>
            _onClickFilterCompleteStatusCommand ?? (_onClickFilterCompleteStatusCommand = new DelegateCommand(async () =>
            {
                await OnClickFilterCompleteStatus();
            }));

        /// <summary>
        /// Paging commands are created in the constructor with can-execute predicates.
        /// UpdateCanExecuteButton asks the view to re-query them after each load.
        /// </summary>
        public DelegateCommand FirstCommand { get; set; }

        public DelegateCommand PreviousCommand { get; set; }

        public DelegateCommand NextCommand { get; set; }

        public DelegateCommand LastCommand { get; set; }
        public List<StringData> LimitPerPageList
        {
            get { return _limitPerPageList; }
            set
            {
                SetProperty(ref _limitPerPageList, value);
            }
        }
        public bool isInitial
        {
            get { return _isInitial; }
            set { SetProperty(ref _isInitial, value); }
        }
        public DateTime StartDate
        {
            get { return _startDate; }
            set { SetProperty(ref _startDate, value); }
        }

        public DateTime EndDate
        {
            get { return _endDate; }
            set { SetProperty(ref _endDate, value); }
        }

        public StringData SelectedLimitPerPage
        {
            get { return _selectedLimitPerPage; }
            set
            {
                // value.value is parsed as an integer page size in LoadData and also sent to
                // analytics, so every entry must hold an integer string, as each LimitPerPageList
                // entry does.
                SetProperty(ref _selectedLimitPerPage, value);
                if (!isInitial)
                {
                    CurrentPage = 1;
                    string type = GetFilterType(SelectedFilterSellOnCredit);
                    LoadData(type, true);


                    SendTrackAnlytics("LimitPage " + value.value);
                }
            }
        }
        public int CurrentPage
        {
            get { return _currentPage; }
            set { SetProperty(ref _currentPage, value); }
        }

        public int Total
        {
            get { return _total; }
            set { SetProperty(ref _total, value); }
        }

        public int TotalPages
        {
            get { return _totalPages; }
            set { SetProperty(ref _totalPages, value); }
        }
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }
        public Printer SelectedPrinter
        {
            get { return _selectedPrinter; }
            set { SetProperty(ref _selectedPrinter, value); }
        }

        /// <summary>
        /// Maps the filter index to the type key that LoadData branches on: 0 today, 1 yesterday, 2
        /// the 7 latest days, 3 the 30 latest days, 4 this month, 5 last month. Any other value,
        /// negatives included, becomes "customs".
        /// </summary>
        private static string GetFilterType(int value)
        {
            string type;
            switch (value)
            {
                case 0:
                    type = "today";
                    break;
                case 1:
                    type = "yesterday";
                    break;
                case 2:
                    type = "7_latest";
                    break;
                case 3:
                    type = "30_latest";
                    break;
                case 4:
                    type = "this_month";
                    break;
                case 5:
                    type = "last_month";
                    break;
                default:
                    type = "customs";
                    break;
            }

            return type;
        }
        public PermissionData Permission
        {
            get { return _permission; }
            set { SetProperty(ref _permission, value); }
        }

        /// <summary>
        /// Per-row commands. The view passes the clicked row as the command parameter, and each
        /// command is wired in the constructor.
        /// </summary>
        public DelegateCommand<TaxInvoiceUsingTransactionHistory> PaymentSellOnCreditCommand { get; private set; }
        public DelegateCommand<TaxInvoiceUsingTransactionHistory> PreviewReceiptDeliveryABBCommand { get; private set; }
        public DelegateCommand<TaxInvoiceUsingTransactionHistory> PreviewReceiptDeliveryFullCommand { get; private set; }
        public DelegateCommand<TaxInvoiceUsingTransactionHistory> PreviewReceiptABBCommand { get; private set; }
        public DelegateCommand<TaxInvoiceUsingTransactionHistory> PreviewReceiptFullCommand { get; private set; }
        public DelegateCommand<TaxInvoiceUsingTransactionHistory> PreviewTaxInvoiceABBCommand { get; private set; }
        public DelegateCommand<TaxInvoiceUsingTransactionHistory> PreviewTaxInvoiceFullCommand { get; private set; }
        public DelegateCommand<TaxInvoiceUsingTransactionHistory> CancelSellOnCreditCommand { get; private set; }
        public DelegateCommand<TaxInvoiceUsingTransactionHistory> ReorderFromHistoryCommand { get; private set; }
        public DelegateCommand<TaxInvoiceUsingTransactionHistory> ShareInClipBoardFromHistoryCommand { get; private set; }
        public DelegateCommand<TaxInvoiceUsingTransactionHistory> PaymentHistoryCommand { get; private set; }

        private DelegateCommand _startDateCommand;
        public DelegateCommand StartDateCommand =>
            _startDateCommand ?? (_startDateCommand = new DelegateCommand(OnStartDate));

        private DelegateCommand _endDateCommand;
        public DelegateCommand EndDateCommand =>
            _endDateCommand ?? (_endDateCommand = new DelegateCommand(OnEndDate));

        private DelegateCommand _previousDateCommand;
        public DelegateCommand PreviousDateCommand =>
            _previousDateCommand ?? (_previousDateCommand = new DelegateCommand(OnPreviousDate));

        private DelegateCommand _nextDateCommand;
        public DelegateCommand NextDateCommand =>
            _nextDateCommand ?? (_nextDateCommand = new DelegateCommand(OnNextDate));
        /// <summary>
        /// Set by LoadData to true only when the start of the next window of equal length is not in
        /// the future.
        /// </summary>
        private bool _canNextDate;

        public bool CanNextDate
        {
            get { return _canNextDate; }
            set { SetProperty(ref _canNextDate, value); }
        }

        /// <summary>
        /// Moves the current window back by its own length. For the 7-latest filter the stored
        /// window runs from D-7 17:00:00 to D 16:59:59; TotalDays is just under 7, truncates to 6,
        /// and adding 1 gives a dayCount of 7. The new strings are D-14 and D-7, which LoadData
        /// turns back into the same 17:00-to-16:59:59 edges.
        /// </summary>
        private async void OnPreviousDate()
        {
            try
            {
                // The +1 makes up for the window being one second short of whole days. A one-day
                // window gives 0.99999 days, which truncates to 0, so dayCount becomes 1.
                int dayCount = (int)(EndDate - StartDate).TotalDays + 1;
                string startDateString = StartDate.AddDays(-dayCount).ToString("yyyy-MM-dd");
                string endDateString = EndDate.AddDays(-dayCount).ToString("yyyy-MM-dd");
                string type = GetFilterType(SelectedFilterSellOnCredit);
                // The shifted strings take priority over the filter type inside LoadData, and the
                // filter index itself stays unchanged.
                await LoadData(type, true, startDateString, endDateString);
            }
            catch (Exception ex)
            {
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }

        }

        /// <summary>
        /// Moves the window forward by its own length, the same way OnPreviousDate moves it back.
        /// </summary>
        private async void OnNextDate()
        {
            try
            {
                int dayCount = (int)(EndDate - StartDate).TotalDays + 1;
                string startDateString = StartDate.AddDays(dayCount).ToString("yyyy-MM-dd");
                string endDateString = EndDate.AddDays(dayCount).ToString("yyyy-MM-dd");
                // When the shifted end date would fall after today, the end is clamped to today,
                // so the last window can be shorter than the others.
                if ((int)(DateTime.Now - EndDate.AddDays(dayCount)).TotalDays < 0)
                {
                    endDateString = DateTime.Now.ToString("yyyy-MM-dd");
                }
                string type = GetFilterType(SelectedFilterSellOnCredit);
                await LoadData(type, true, startDateString, endDateString);
            }
            catch (Exception ex)
            {
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }

        }
        /// <summary>
        /// LineNotifyToken and isNotifyLineWhenCancel are filled from the dialog parameters and
        /// only passed on to the cancel dialog.
        /// </summary>
        public string LineNotifyToken { get; set; }
        public bool isNotifyLineWhenCancel { get; set; }

        /// <summary>
        /// Wires the commands, the loggers, the page sizes and the settings subscription. No data
        /// is loaded here; OnDialogOpened starts the first loads.
        /// </summary>
        public SellOnCreditViewModel(IEventAggregator ea, IDialogService dialogService, IShopsRepository repository)
        {
            _ea = ea;
            _dialogService = dialogService;
            _repository = repository;
            _realmManager = new RealmManager();
            // General log: a daily rolling text file that keeps 14 files. shared: true lets other
            // loggers in the process write to the same file.
            this._log = new LoggerConfiguration()
                          .WriteTo.File(Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX\\Logs", "log.txt"),
                          shared: true,
                          rollingInterval: RollingInterval.Day,
                          retainedFileCountLimit: 14)
                          .CreateLogger();
            // Error log: daily rolling JSON with exception details destructured, keeping 7 files.
            // It is used by the cash-drawer and transaction-reload failures.
            this._logError = new LoggerConfiguration()
                          .Enrich.WithExceptionDetails(new Serilog.Exceptions.Core.DestructuringOptionsBuilder()
                                               .WithDefaultDestructurers()).WriteTo
                          .File(new Serilog.Formatting.Json.JsonFormatter("\n\n", true), Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX\\Logs", "error.txt"),
                          shared: true,
                          rollingInterval: RollingInterval.Day,
                          retainedFileCountLimit: 7)
                          .CreateLogger();
            // The permission snapshot is taken once, at construction. Every action that checks
            // access reads this copy.
            Permission = PermissionHelper.Instance.permission;
            PaymentSellOnCreditCommand = new DelegateCommand<TaxInvoiceUsingTransactionHistory>(OnPaymentSellOnCredit);
            PreviewReceiptDeliveryABBCommand = new DelegateCommand<TaxInvoiceUsingTransactionHistory>(OnPreviewReceiptDeliveryABB);
            PreviewReceiptDeliveryFullCommand = new DelegateCommand<TaxInvoiceUsingTransactionHistory>(OnPreviewReceiptDeliveryFull);
            PreviewReceiptABBCommand = new DelegateCommand<TaxInvoiceUsingTransactionHistory>(OnPreviewReceiptABB);
            PreviewReceiptFullCommand = new DelegateCommand<TaxInvoiceUsingTransactionHistory>(OnPreviewReceiptFull);
            PreviewTaxInvoiceABBCommand = new DelegateCommand<TaxInvoiceUsingTransactionHistory>(OnPreviewTaxInvoiceABB);
            PreviewTaxInvoiceFullCommand = new DelegateCommand<TaxInvoiceUsingTransactionHistory>(OnPreviewTaxInvoiceFull);
            CancelSellOnCreditCommand = new DelegateCommand<TaxInvoiceUsingTransactionHistory>(OnCancelSellOnCredit);
            ReorderFromHistoryCommand = new DelegateCommand<TaxInvoiceUsingTransactionHistory>(OnReorderFromHistoryCommand);
            ShareInClipBoardFromHistoryCommand = new DelegateCommand<TaxInvoiceUsingTransactionHistory>(OnShareInClipBoardFromHistoryCommand);
            PaymentHistoryCommand = new DelegateCommand<TaxInvoiceUsingTransactionHistory>(OnPaymentHistory);

            // Page-size choices. Each name and value is an integer string, which LoadData parses.
            LimitPerPageList = new List<StringData>();
            LimitPerPageList.Add(new StringData { name = "5", value = "5" });
            LimitPerPageList.Add(new StringData { name = "8", value = "8" });
            LimitPerPageList.Add(new StringData { name = "10", value = "10" });
            LimitPerPageList.Add(new StringData { name = "25", value = "25" });
            LimitPerPageList.Add(new StringData { name = "50", value = "50" });
            LimitPerPageList.Add(new StringData { name = "100", value = "100" });
            // isInitial must be true before SelectedLimitPerPage is assigned. Otherwise the setter
            // would call LoadData before the commands and settings exist.
            isInitial = true;
            CurrentPage = 1;
            Total = 0;
            TotalPages = 1;
            // Default page size of 8 rows.
            SelectedLimitPerPage = LimitPerPageList[1];

            FirstCommand = new DelegateCommand(OnShowFirstPage, OnCanExecuteFirstPage);
            PreviousCommand = new DelegateCommand(OnShowPreviousPage, OnCanExecutePreviousPage);
            NextCommand = new DelegateCommand(OnShowNextPage, OnCanExecuteNextPage);
            LastCommand = new DelegateCommand(OnShowLastPage, OnCanExecuteLastPage);
            // The subscription runs UpdateSolveNorettings on whichever thread publishes. The
            // token is used to unsubscribe in OnDialogClosed.
            CashDrawerSettingsSubscribe = _ea.GetEvent<CashDrawerSettingsSentEvent>().Subscribe(UpdateSolveNorettings, ThreadOption.PublisherThread);
        }
        /// <summary>
        /// Token returned by Subscribe. OnDialogClosed passes it to Unsubscribe.
        /// </summary>
        public SubscriptionToken CashDrawerSettingsSubscribe { get; set; }
        /// <summary>
        /// Copies the shared settings object into SolveNorettings, which the cash-drawer code reads
        /// for the drawer type, the COM port and the custom open command.
        /// </summary>
        private void UpdateSolveNorettings()
        {
            try
            {
                SolveNorettings = Utility.Instance.SolveNorettings;
                // SetProperty does not notify when the same object instance is assigned again, so
                // this explicit raise makes bindings re-read settings that were changed in place.
                RaisePropertyChanged("SolveNorettings");
            }
            catch (Exception ex)
            {
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                return;
            }
        }
        private DelegateCommand _refreshCommand;
        public DelegateCommand RefreshCommand =>
            _refreshCommand ?? (_refreshCommand = new DelegateCommand(async () =>
            {
                await OnRefresh();
            }));

        /// <summary>
        /// _isRefreshing blocks overlapping refreshes, and _isDialogClosed blocks refreshes after
        /// close. _loadDataVersion counts LoadData calls so that stale responses can be dropped.
        /// </summary>
        private bool _isRefreshing;
        private bool _isDialogClosed;
        private int _loadDataVersion;

        /// <summary>
        /// Reloads the current filter with the loading flag. It does nothing while a refresh is
        /// already running or after the dialog has closed.
        /// </summary>
        private async Task OnRefresh()
        {
            if (_isRefreshing || _isDialogClosed) { return; }
            _isRefreshing = true;
            try
            {
                string type = GetFilterType(SelectedFilterSellOnCredit);
                await LoadData(type, true);
            }
            catch (Exception ex)
            {
                HideLoading();
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
            finally
            {
                _isRefreshing = false;
            }
        }

        /// <summary>
        /// Shows a payment error. When the alert is dismissed, the list is refreshed, provided the
        /// dialog is still open, so that it shows whatever the server recorded.
        /// </summary>
        private void ShowPaymentFailedAlert(string message)
        {
            Utility.Instance.ShowAlertDialogAsync(
                "DialogConfirmErrorCommonTitle".Translate(), message,
                "", SELL_ON_CREDIT_DIALOG_HOST,
                () => { if (!_isDialogClosed) OnRefresh(); });
        }
        /// <summary>
        /// Maps a row _id to the installment_balance seen on the previous tracked load. It is the
        /// baseline for detecting newly paid amounts.
        /// </summary>
        private readonly Dictionary<string, double> _lastInstallmentBalance = new Dictionary<string, double>();
        /// <summary>
        /// Maps a row _id to the time and size of a detected balance increase. Entries are removed
        /// once RecentPaymentWindow has passed.
        /// </summary>
        private readonly Dictionary<string, RecentPaymentInfo> _recentPayments = new Dictionary<string, RecentPaymentInfo>();

        /// <summary>
        /// Holds one detected increase: when it was seen and by how much the balance rose.
        /// </summary>
        private class RecentPaymentInfo
        {
            public DateTime At;
            public double Amount;
        }

        /// <summary>
        /// Flags rows that received money between loads. Example: row X shows installment_balance
        /// 300 on one load and 500 on the next, so an entry of 200 at the current time is stored,
        /// and X, along with the new row objects for X on later loads, gets RecentPaymentAmount 200
        /// until the window expires. The first time an id is seen only sets its baseline, and a
        /// falling balance is ignored.
        /// </summary>
        private void TrackRecentPayments(IList<TaxInvoiceUsingTransactionHistory> rows, string context)
        {
            if (rows == null)
            {
                return;
            }

            DateTime now = DateTime.Now;
            // Only the balances are cleared on a context change. Recent-payment entries survive
            // it, so a flag stays on a row that reappears under another filter.
            if (context != _lastTrackingContext)
            {
                _lastInstallmentBalance.Clear();
                _lastTrackingContext = context;
            }

            // Prune expired entries.
            foreach (string key in _recentPayments.Where(kv => now - kv.Value.At >= TaxInvoiceUsingTransactionHistory.RecentPaymentWindow)
                                                 .Select(kv => kv.Key).ToList())
            {
                _recentPayments.Remove(key);
            }

            // Detect newly recorded installments across refreshes.
            foreach (TaxInvoiceUsingTransactionHistory row in rows)
            {
                // Rows without a transaction or an id cannot be keyed and are skipped.
                if (row == null || row.transaction == null || string.IsNullOrEmpty(row._id))
                {
                    continue;
                }

                double current = row.transaction.installment_balance;
                // The 0.001 margin keeps floating-point noise in the balance from counting as a
                // payment.
                if (_lastInstallmentBalance.TryGetValue(row._id, out double prev) && current - prev > 0.001)
                {
                    _recentPayments[row._id] = new RecentPaymentInfo { At = now, Amount = current - prev };
                }
                // The baseline is updated on every load, so each increase is counted only once.
                _lastInstallmentBalance[row._id] = current;

                // Each load creates new row objects, so a still-active entry is copied onto the
                // fresh row here.
                if (_recentPayments.TryGetValue(row._id, out RecentPaymentInfo info))
                {
                    if (now - info.At < TaxInvoiceUsingTransactionHistory.RecentPaymentWindow)
                    {
                        row.RecentPaymentAmount = info.Amount;
                        row.RecentPaymentAt = info.At;
                    }
                    else
                    {
                        _recentPayments.Remove(row._id);
                    }
                }
            }
        }

        private DispatcherTimer _recentPaymentTimer;

        /// <summary>
        /// Starts a 10-second UI-thread timer that lets each row clear its recent-payment flag once
        /// the window has passed. A second call while the timer runs does nothing.
        /// </summary>
        private void StartRecentPaymentTimer()
        {
            if (_recentPaymentTimer != null)
            {
                return;
            }
            _recentPaymentTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _recentPaymentTimer.Tick += (s, e) =>
            {
                // Rows are read through SellOnCreditList, so a tick after a reload works on the
                // current rows.
                if (SellOnCreditList != null)
                {
                    foreach (TaxInvoiceUsingTransactionHistory row in SellOnCreditList)
                    {
                        row.ExpireRecentPaymentIfNeeded();
                    }
                }
            };
            _recentPaymentTimer.Start();
        }

        /// <summary>
        /// Stops the timer and drops it, so a later StartRecentPaymentTimer creates a new one.
        /// </summary>
        private void StopRecentPaymentTimer()
        {
            if (_recentPaymentTimer == null)
            {
                return;
            }
            _recentPaymentTimer.Stop();
            _recentPaymentTimer = null;
        }

        /// <summary>
        /// Shows pending bills from page 1, reloading without the loading flag.
        /// </summary>
        private async Task OnClickFilterPendingStatus()
        {
            CurrentPage = 1;
            isDisplayOnlyCompleteTransaction = false;
            string type = GetFilterType(SelectedFilterSellOnCredit);
            await LoadData(type, false);
        }

        /// <summary>
        /// Gets the web address for the credit-sale page and publishes it as an "Address"
        /// ShopSentEvent. It then closes this dialog with a Retry result.
        /// </summary>
        private async void OnClickSaleOnCreditWebTab()
        {
            string url = await Utility.Instance.GetBaseAddressWebview("&page=core/shop/on/credit");
            StringData sendData = new StringData { name = "Address", value = url };
            _ea.GetEvent<ShopSentEvent>().Publish(sendData);
            RequestClose?.Invoke(new DialogResult(ButtonResult.Retry));
        }

        /// <summary>
        /// Shows completed bills from page 1, reloading without the loading flag.
        /// </summary>
        private async Task OnClickFilterCompleteStatus()
        {
            CurrentPage = 1;
            isDisplayOnlyCompleteTransaction = true;
            string type = GetFilterType(SelectedFilterSellOnCredit);
            await LoadData(type, false);
        }

        /// <summary>
        /// Returns the first and last day of the current month at midnight. For a 30-day month
        /// these are day 1 and day 30.
        /// </summary>
        private (DateTime, DateTime) GetStartEndDateOfThisMonth()
        {
            int year = DateTime.Today.Year;
            int month = DateTime.Today.Month;
            DateTime firstDayOfMonth = new DateTime(year, month, 1);
            int days = DateTime.DaysInMonth(year, month);
            DateTime lastDayOfMonth = new DateTime(year, month, days);

            return (firstDayOfMonth, lastDayOfMonth);
        }

        /// <summary>
        /// Same as GetStartEndDateOfThisMonth for the previous month. AddMonths(-1) carries January
        /// back to December of the year before.
        /// </summary>
        private (DateTime, DateTime) GetStartEndDateOfPastMonth()
        {
            int year = DateTime.Today.AddMonths(-1).Year;
            int month = DateTime.Today.AddMonths(-1).Month;
            DateTime firstDayOfMonth = new DateTime(year, month, 1);
            int days = DateTime.DaysInMonth(year, month);
            DateTime lastDayOfMonth = new DateTime(year, month, days);

            return (firstDayOfMonth, lastDayOfMonth);
        }

        /// <summary>
        /// Builds the date window and the page request, fetches one page and replaces the list, the
        /// totals and the collection view. Explicit date strings win over the type; otherwise type
        /// selects the window. Any failure ends in an alert and clears the loading flag.
        /// </summary>
        private async Task LoadData(string type, bool useLoading = true, string _tmpStartDate = null, string _tmpEndDate = null)
        {
            // Every call takes a new version. After the await, only the call whose version is
            // still the latest applies its result.
            int loadVersion = ++_loadDataVersion;
            try
            {
                if (useLoading)
                {
                    ShowLoading();
                }

                // Default window, used for "today" and any unknown type: the day strings are
                // yesterday and today.
                string startDateString = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
                string endDateString = DateTime.Now.ToString("yyyy-MM-dd");
                // Both strings must be given. With only one, the type decides the window.
                if (!string.IsNullOrWhiteSpace(_tmpStartDate) && !string.IsNullOrWhiteSpace(_tmpEndDate))
                {
                    startDateString = _tmpStartDate;
                    endDateString = _tmpEndDate;
                }
                else if (type.Equals("yesterday"))
                {
                    // "yesterday" moves both day strings back one day, giving D-2 17:00:00 to D-1
                    // 16:59:59.
                    startDateString = DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd");
                    endDateString = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
                }
                else if (type.Equals("7_latest"))
                {
                    // "7_latest" and "30_latest" move only the start back, so a 7-day request runs
                    // from D-7 17:00:00 to D 16:59:59.
                    startDateString = DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd");
                }
                else if (type.Equals("30_latest"))
                {
                    startDateString = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd");
                }
                else if (type.Equals("this_month"))
                {
                    (DateTime firstDayOfMonth, DateTime lastDayOfMonth) = GetStartEndDateOfThisMonth();
                    // The start uses the day before the first of the month, so the window begins
                    // at 17:00:00 on that day and ends at 16:59:59 on the last day of the month.
                    startDateString = firstDayOfMonth.AddDays(-1).ToString("yyyy-MM-dd");
                    endDateString = lastDayOfMonth.ToString("yyyy-MM-dd");
                }
                else if (type.Equals("last_month"))
                {
                    (DateTime firstDayOfMonth, DateTime lastDayOfMonth) = GetStartEndDateOfPastMonth();
                    // Same day-before rule as this_month, applied to the previous month.
                    startDateString = firstDayOfMonth.AddDays(-1).ToString("yyyy-MM-dd");
                    endDateString = lastDayOfMonth.ToString("yyyy-MM-dd");
                }
                else if (type.Equals("customs"))
                {
                    // Adding 7 hours maps both a picked day at 00:00 and a stored 17:00
                    // boundary of the previous day onto the same picked day.
                    startDateString = StartDate.AddHours(7).AddDays(-1).ToString("yyyy-MM-dd");
                    endDateString = EndDate.ToString("yyyy-MM-dd");
                }
                // The start is 17:00:00 on the start string's day and the end is 16:59:59 on the
                // end string's day. For today D the window runs from D-1 17:00:00 to D 16:59:59,
                // exactly 24 hours less one second.
                string startDate = DateTime.Parse(startDateString).AddHours(17).AddMinutes(0).AddSeconds(0).ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                string endDate = DateTime.Parse(endDateString).AddHours(16).AddMinutes(59).AddSeconds(59).ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));

                // type is always "custom" because the window is computed here. term is never null,
                // and segment carries the pending or complete choice.
                PaginationConfig paginationConfig = new PaginationConfig
                {
                    page = CurrentPage,
                    limit = int.Parse(SelectedLimitPerPage.value),
                    sort_key = SORT_KEY,
                    sort_state = SORT_STATE,
                    type = "custom",
                    start_date = startDate,
                    end_date = endDate,
                    term = SearchText == null ? "" : SearchText,
                    segment = isDisplayOnlyCompleteTransaction,
                    period = "ALL"
                };
                // StartDate and EndDate are overwritten with the window edges. The previous and
                // next shifts and the custom branch then work from these stored values.
                StartDate = DateTime.ParseExact(startDate, "yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                EndDate = DateTime.ParseExact(endDate, "yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                int dayCount = (int)(EndDate - StartDate).TotalDays + 1;
                // True when the next window's start (StartDate plus dayCount) is not after now.
                // For the today filter that start is D 17:00:00, so the flag stays false until
                // 17:00 today.
                CanNextDate = (DateTime.Now - StartDate.AddDays(dayCount)).TotalDays >= 0;
                InfoResponseList<TaxInvoiceUsingTransactionHistory> response = await _repository.LoadSellOnCreditListAsync(paginationConfig);
                // A newer call has started since this one began. The old response is dropped, and
                // only the loading flag this call raised is cleared.
                if (loadVersion != _loadDataVersion)
                {
                    if (useLoading)
                    {
                        HideLoading();
                    }
                    return;
                }
                // The context leaves out the page number, so paging within a query keeps its
                // balance baselines.
                TrackRecentPayments(response.data, string.Format("{0}|{1}|{2}|{3}|{4}", isDisplayOnlyCompleteTransaction, type, startDate, endDate, SearchText));
                // A new collection is built on each load rather than refilling the old one, which
                // is why recent-payment flags are copied onto fresh rows.
                SellOnCreditList = new ObservableCollection<TaxInvoiceUsingTransactionHistory>(response.data);
                Total = response.total;
                // A total_page of zero or less is shown as a single page, so the paging predicates
                // never see 0.
                TotalPages = response.total_page > 0 ? response.total_page : 1;

                // The collection view wraps the new collection. The explicit raise tells the view
                // to rebind even where SetProperty already notified.
                SellOnCreditListCollectionView = new ListCollectionView(SellOnCreditList);
                RaisePropertyChanged("SellOnCreditListCollectionView");
                // Tells the paging buttons to re-evaluate against the new CurrentPage and
                // TotalPages.
                UpdateCanExecuteButton();

                isInitial = false;
                if (useLoading)
                {
                    HideLoading();
                }
                // When the dialog was opened with a transaction that references a credit delivery,
                // the row with that code is found on the loaded page and its payment dialog opens.
                if (Transaction != null && Transaction.reference_credit_delivery != null)
                {
                    string refId = Transaction.reference_credit_delivery.code;
                    TaxInvoiceUsingTransactionHistory deliveryItem =
                        SellOnCreditList.Where(item => item.code.Equals(refId)).FirstOrDefault();
                    if (deliveryItem != null)
                    {
                        // Transaction is cleared before opening, so later reloads do not open the
                        // payment dialog again.
                        Transaction = null;
                        OnPaymentSellOnCredit(deliveryItem);
                    }
                }
            }
            catch (Exception ex)
            {
                // isInitial is cleared even on failure, so page-size changes still reload after a
                // failed first load.
                isInitial = false;
                HideLoading();
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                return;
            }
        }

        private bool ContainsFilter(object data)
        {
            TaxInvoiceUsingTransactionHistory dataGroup = (TaxInvoiceUsingTransactionHistory)data;
            if (string.IsNullOrWhiteSpace(SearchText) || SearchText.Length == 0)
            {
                return true;
            }
            else
            {
                string fullCode = dataGroup.transaction.reference_credit_delivery != null ? dataGroup.transaction.reference_credit_delivery.code.ToLower() : "";
                string code = dataGroup.code.ToLower();
                string firstname = dataGroup.member_detail != null ? dataGroup.member_detail.firstname.ValueOrDefault().ToLower().Replace(" ", "") : "";
                string lastname = dataGroup.member_detail != null ? dataGroup.member_detail.lastname.ValueOrDefault().ToLower().Replace(" ", "") : "";
                string fullName = firstname + lastname;
                string grandTotal = string.Format("{0}", dataGroup.transaction.grand_total.Addition(dataGroup.transaction.rounding_amount).ToDouble());
                TransactionQuotation quotationTransaction = dataGroup.transaction.reference_quotation;
                string tableNumber = dataGroup.create_from == 2 ? (quotationTransaction != null ? $"ใบเสนอราคา (#{quotationTransaction.code})" : "") : "หน้าร้าน";
                string dueDate = "";
                if (!string.IsNullOrWhiteSpace(dataGroup.create) && dataGroup.member_detail != null)
                {
                    DateTime tmpDueDate = DateTime.Parse(dataGroup.create).AddDays(dataGroup.member_detail.member_credit);
                    double dueDateHours = (tmpDueDate - DateTime.Now).TotalDays;
                    dueDate = string.Format("{0} ({1})", tmpDueDate.ToString("dd/MM/yyyy", new CultureInfo("en-US")), dueDateHours);
                }
                string keyWord = SearchText.ValueOrDefault().ToLower().Replace(" ", "");

                return fullCode.Contains(keyWord) || code.Contains(keyWord) || firstname.Contains(keyWord) || lastname.Contains(keyWord) || fullName.Contains(keyWord) || grandTotal.Contains(keyWord) || tableNumber.Contains(keyWord) || dueDate.Contains(keyWord);
            }
        }
        /// <summary>
        /// Starts a payment on one credit bill. It checks edit access, loads the delivery invoice
        /// fresh and opens the numpad with the amount still owed; on OK it pays with the chosen
        /// segments.
        /// </summary>
        private async void OnPaymentSellOnCredit(TaxInvoiceUsingTransactionHistory taxInvoice)
        {
            if (CheckPermission(Permission != null && Permission.sale_on_credit_edit_access))
            {
                try
                {
                    DeliveryInvoice deliveryInvoice = await _repository.LoadDeliveryTaxInvoiceByIDAsync(taxInvoice._id);
                    decimal total = deliveryInvoice.transaction.grand_total.Addition(deliveryInvoice.transaction.rounding_amount);
                    // Amount still owed: grand_total plus rounding, minus installment_balance.
                    // Example: 1,000.00 with 0.00 rounding and 400.00 already paid gives 600.00,
                    // which is passed as TotalPaid.
                    decimal padNumber = total.Subtract(deliveryInvoice.transaction.installment_balance);
                    DialogParameters parameters = new DialogParameters();
                    parameters.Add("ShopSetting", ShopSetting);
                    parameters.Add("PackageBalance", PackageBalance);
                    // The numpad starts at 0 and receives the owed amount as a separate parameter.
                    parameters.Add("ValueNumpad", 0);
                    parameters.Add("TotalPaid", padNumber.ToDouble());
                    parameters.Add("SelectedMember", taxInvoice.member_detail);
                    parameters.Add("BankAccountList", BankAccountList);
                    parameters.Add("OnlinePaymentList", OnlinePaymentList);
                    parameters.Add("EDCPaymentList", EDCPaymentList);
                    parameters.Add("CreditCardList", CreditCardList);
                    parameters.Add("BankList", BankList);
                    parameters.Add("isSellOnCredit", true);
                    parameters.Add("isMultiplePay", deliveryInvoice.transaction.multi_channel_payment);
                    parameters.Add("isEDCConnected", isEDCConnected);
                    parameters.Add("INV", taxInvoice.code);
                    _dialogService.ShowDialogSafe("NumpadForCreditSaleView", parameters, async (r) =>
                    {
                        if (r.Result == ButtonResult.OK)
                        {
                            // Multi-channel is used when the bill already is multi-channel or when
                            // the numpad reports it. The result then carries a list of segments
                            // instead of a single one.
                            bool isMultiPaymentChannel = deliveryInvoice.transaction.multi_channel_payment || r.Parameters.GetValue<bool>("isMultiPaymentChannel");
                            List<SegmentDetail> segments = !isMultiPaymentChannel ? new List<SegmentDetail> { r.Parameters.GetValue<SegmentDetail>("SegmentDetail") } : r.Parameters.GetValue<List<SegmentDetail>>("SegmentDetailMulti");
                            // On an exact payment with one segment, the segment's price is
                            // replaced by the owed amount, so it matches the outstanding balance
                            // to the cent.
                            if (r.Parameters.GetValue<bool>("isExactPaid") && segments.Count == 1)
                            {
                                segments[0].price = padNumber.ToDouble();
                            }
                            await PaySellOnCreditAsync(taxInvoice, segments);
                        }
                    }
                );
                }
                catch (Exception ex)
                {
                    ShowPaymentFailedAlert(ex.Message);
                }
            }
        }

        /// <summary>
        /// Wraps the payment in a reservation of QR charge references, so the same paid charge
        /// cannot be applied twice at once.
        /// </summary>
        private async Task PaySellOnCreditAsync(TaxInvoiceUsingTransactionHistory taxInvoice, List<SegmentDetail> segments)
        {
            // Only pay_type 15 segments with a reference number take part in the reservation.
            List<string> beamChargeIds = segments.Where(s => s != null && s.pay_type == 15 && !string.IsNullOrWhiteSpace(s.reference_number))
                                                 .Select(s => s.reference_number)
                                                 .ToList();
            // Reservation fails when any of the ids is already reserved or used. The user is then
            // alerted and no request is sent.
            if (!BeamQrPaidRegistry.Instance.TryReserve(beamChargeIds))
            {
                ShowAlertMessage("BeamQrAlreadyUsed".Translate(), "DialogConfirmErrorCommonTitle".Translate());
                return;
            }
            try
            {
                await PaySellOnCreditCoreAsync(taxInvoice, segments);
            }
            finally
            {
                // The reservation is released whether the payment succeeded, failed or threw. Ids
                // used by a successful payment were already marked in the core method.
                BeamQrPaidRegistry.Instance.Release(beamChargeIds);
            }
        }

        /// <summary>
        /// Sends the payment through PaymentRequestIdFlow. On success it marks the QR charges as
        /// used, picks the newest receipt, sets paymentType, refreshes the cached member and shows
        /// the success dialog; a failed response shows its message and an exception shows the
        /// payment-failed alert.
        /// </summary>
        private async Task PaySellOnCreditCoreAsync(TaxInvoiceUsingTransactionHistory taxInvoice, List<SegmentDetail> segments)
        {
            try
            {
                ShowLoading();
                // Segments are sent sorted by pay_type, and this same sorted list is what the
                // success dialog and the cash-drawer check receive.
                List<SegmentDetail> orderedSegments = segments.OrderBy(segment => segment.pay_type).ToList();
                // The flow receives a sender that takes a request id, predicates for an unknown
                // outcome, a request in progress and success, and setters for the HTTP code and
                // the message on the response.
                InfoResponse<PaymentSellOnCreditData> response =
                    await new PaymentRequestIdFlow(_repository, _log, ShowLoading, HideLoading, SELL_ON_CREDIT_DIALOG_HOST, false)
                    .RunAsync(
                        requestId => _repository.SendPaymentSellOnCreditAsync(taxInvoice._id, orderedSegments, requestId),
                        r => r.isOutcomeUnknown,
                        r => r.isRequestInProgress,
                        r => r.success == 1 && r.data != null,
                        (r, httpCode) => r.code = httpCode,
                        (r, message) => r.message = message
                    );
                if (response.success == 1)
                {
                    // Marks the pay_type 15 references as used, so later reservations of them
                    // fail.
                    BeamQrPaidRegistry.Instance.MarkUsed(orderedSegments
                        .Where(s => s != null && s.pay_type == 15)
                        .Select(s => s.reference_number).ToList());
                    DeliveryInvoice deliveryInvoice = response.data.delivery_invoice;
                    // The last entry in receipts is taken as the receipt for this payment.
                    ReceiptInvoice receipt = response.data.receipts[response.data.receipts.Count - 1];
                    // receipts.Count tells a single full payment apart from installments; see
                    // GetCreditPaymentType.
                    paymentType = GetCreditPaymentType(response.data.receipts.Count, deliveryInvoice.transaction.installment_status, deliveryInvoice.paid);
                    // Change is shown only once the invoice is fully paid. A partial installment
                    // reports 0.
                    double cashChange = deliveryInvoice.paid ? receipt.transaction.change : 0;
                    // The member is reloaded and stored in the local store, so the local copy
                    // reflects the new balance.
                    Member member = await _repository.LoadMemberByIdAsync(taxInvoice.member_detail._id);
                    if (member != null)
                    {
                        _realmManager.AddMember(member);
                    }
                    // Loading is cleared before the success dialog so that it is not covered by
                    // the loading overlay.
                    HideLoading();
                    await ShowReceiptInvoiceSuccessDialog(cashChange, receipt, receipt.transaction, orderedSegments, response.data.receipts);
                }
                else
                {
                    HideLoading();
                    ShowAlertMessage(response.message, "DialogConfirmErrorCommonTitle".Translate());
                }
            }
            catch (Exception ex)
            {
                HideLoading();
                ShowPaymentFailedAlert(ex.Message);
            }
        }

        /// <summary>
        /// Single receipt and not an installment gives FullPayment. Otherwise an unpaid invoice
        /// gives Installment_NotLastRest and a paid one gives Installment_LastRest. Example: 3
        /// receipts with paid true gives Installment_LastRest; 1 receipt with installment set and
        /// paid false gives Installment_NotLastRest.
        /// </summary>
        private static CreditPaymentType GetCreditPaymentType(int receiptCount, bool isInstallment, bool isPaid)
        {
            if (receiptCount == 1 && !isInstallment)
            {
                return CreditPaymentType.FullPayment;
            }
            if (!isPaid)
            {
                return CreditPaymentType.Installment_NotLastRest;
            }
            return CreditPaymentType.Installment_LastRest;
        }

        /// <summary>
        /// Opens the cash drawer of the selected printer, only when that printer has the drawer
        /// enabled. Errors are logged to the error file and shown in this dialog's host.
        /// </summary>
        private async void OnOpenCashDrawer()
        {
            try
            {
                if (SelectedPrinter != null && SelectedPrinter.isEnableCashDrawer)
                {
                    int printerInterface = SelectedPrinter.PrinterInterface;
                    string printerName = SelectedPrinter.PrinterName;
                    string ipAddress = SelectedPrinter.IpAddress;
                    // Port is parsed for network printers only; a non-numeric port then throws
                    // here and ends in the catch.
                    int port = printerInterface == 1 ? int.Parse(SelectedPrinter.Port) : 0;
                    string cashDrawerType = SolveNorettings.CashDrawerType;
                    string portCOMCashDrawer = SolveNorettings.PortCOMCashDrawer;
                    // With the "Printer" drawer type, the pulse goes through the printer: over USB
                    // by printer name for interface 0, or over the network for interface 1. Any
                    // other type uses the serial port from the settings.
                    if (cashDrawerType.Equals("Printer"))
                    {
                        if (printerInterface == 0 && !string.IsNullOrWhiteSpace(printerName))
                        {
                            RawPrinterHelper.OpenCashDrawerUSB(printerName, SolveNorettings.CustomCommandOpenCashDrawer);
                        }
                        else if (printerInterface == 1 && !string.IsNullOrWhiteSpace(ipAddress))
                        {
                            // The network open runs on the thread pool so that the UI thread is
                            // not held during the connection.
                            await Task.Run(() => RawPrinterHelper.OpenCashDrawerNetwork(ipAddress, port, ConnectCallback));
                        }
                    }
                    else
                    {
                        RawPrinterHelper.OpenCashDrawerSerialPort(portCOMCashDrawer);
                    }
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync(
                        "DialogConfirmErrorCommonTitle".Translate(), ex.Message,
                        "", SELL_ON_CREDIT_DIALOG_HOST, null);
            }
        }

        /// <summary>
        /// Callback for the network drawer open. It completes the connection, sends the command
        /// bytes and disconnects; a failure shows a fixed alert in this dialog's host.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar, byte[] bytesValue, string host, System.Threading.ManualResetEvent connectDone)
        {
            try
            {
                // connectDone is set first, so the thread waiting on it is released even if
                // EndConnect then throws.
                connectDone.Set();
                Socket client = (Socket)ar.AsyncState;
                client.EndConnect(ar);
                RawPrinterHelper.Send(client, bytesValue);
                RawPrinterHelper.DisconnectClient(client);
            }
            catch (Exception)
            {
                Utility.Instance.ShowAlertDialogWithForegroundAsync("ไม่สามารถเชื่อมต่อลิ้นชักได้", "", "", SELL_ON_CREDIT_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Reloads the transaction after payment for the success dialog. If the load fails, it logs
        /// the error and returns the transaction it was given, so the dialog can still open.
        /// </summary>
        private async Task<TransactionData> LoadTransactionAfterPaymentAsync(TransactionData paidTransaction)
        {
            try
            {
                return await _repository.LoadTransactionByIDAsync(paidTransaction._id);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                return paidTransaction;
            }
        }

        /// <summary>
        /// Builds the payment result message and opens the success dialog. It may open the cash
        /// drawer first, and on close it either reloads the list or closes this dialog.
        /// </summary>
        private async Task ShowReceiptInvoiceSuccessDialog(double cashChange, ReceiptInvoice receipt, TransactionData transaction, List<SegmentDetail> segmentDetails, List<ReceiptInvoice> receipts)
        {
            // The drawer opens only when some segment pays cash (pay_type 1) with a positive
            // price. The open is not awaited.
            bool isPayCash = segmentDetails.Any(segment => segment.pay_type == 1 && segment.price > 0);
            if (isPayCash)
            {
                OnOpenCashDrawer();
            }
            TransactionData transactionData = await LoadTransactionAfterPaymentAsync(transaction);
            // The change is written onto the reloaded transaction, so the bill shown by the dialog
            // carries the amount computed here.
            transactionData.change = cashChange;
            string textASK = "";
            // The message follows paymentType: change for a full payment, "last installment" with
            // optional change, or the latest installment number with zero change.
            if (paymentType == CreditPaymentType.FullPayment)
            {
                textASK = "ทอน ".ToString() + Utility.Instance.DisplayCurrencyType(cashChange, DisplayCurrencyType.symbol).ToString() + " บาท";
            }
            else if (paymentType == CreditPaymentType.Installment_LastRest)
            {
                if (transaction.multi_channel_payment)
                {
                    textASK = "ชำระเงินครบแล้ว \n(ทอน ".ToString() + Utility.Instance.DisplayCurrencyType(cashChange, DisplayCurrencyType.symbol).ToString() + " บาท)";
                }
                else
                {
                    textASK = cashChange == 0 ? "ชำระงวดสุดท้าย" : "ชำระงวดสุดท้าย \n(ทอน ".ToString() + Utility.Instance.DisplayCurrencyType(cashChange, DisplayCurrencyType.symbol).ToString() + " บาท)";
                }
            }
            else if (paymentType == CreditPaymentType.Installment_NotLastRest)
            {
                // The installment number comes from the last history entry. An empty history
                // leaves that spot blank.
                textASK = string.Format("ชำระงวดที่ {0} \n(ทอน 0.00 บาท)", receipt.installments_history.LastOrDefault()?.installment_number);
            }
            // On installment payments that are not multi-channel and have more than one receipt,
            // the message is replaced: "fully paid" with change for the last installment, or the
            // translated success text with change otherwise.
            if (paymentType != CreditPaymentType.FullPayment && !transaction.multi_channel_payment && receipts.Count > 1)
            {
                textASK = paymentType == CreditPaymentType.Installment_LastRest ? "ชำระเงินครบแล้ว \n(ทอน ".ToString() + Utility.Instance.DisplayCurrencyType(cashChange, DisplayCurrencyType.symbol).ToString() + " บาท)" : "PaymentSuccess".Translate() + " \n(ทอน ".ToString() + Utility.Instance.DisplayCurrencyType(cashChange, DisplayCurrencyType.symbol).ToString() + " บาท)";
            }
            DialogParameters parameters = new DialogParameters();
            parameters.Add("Description", textASK);
            parameters.Add("ShowPreviewFirstButton", true);
            parameters.Add("ReferenceId", receipt.reference_id);
            parameters.Add("TextPreviewFirstButton", "PrintReceiptFull".Translate() ?? "");
            parameters.Add("PreviewFirstButtonType", PreviewPageType.Receipt);
            parameters.Add("ReceiptInvoice", receipt);
            parameters.Add("NavigatedFrom", "SellOnCreditView");
            parameters.Add("ShowPrintReceiptButton", true);
            parameters.Add("ShowDeliveryButton", true);
            parameters.Add("TransactionDataOnBill", transactionData);
            parameters.Add("installments_history", receipt.installments_history);
            // Non-multi-channel payments pass either all receipts, when there are several, or the
            // first segment, when there is one receipt.
            if (!transaction.multi_channel_payment)
            {
                if (receipts.Count > 1)
                {
                    parameters.Add("ReceiptInvoices", receipts);
                }
                else
                {
                    parameters.Add("SegmentDetail", segmentDetails[0]);
                }
            }
            // On close, multi-channel payments close this dialog with Cancel through
            // SafeRequestClose. Others reload the current filter with the loading flag.
            _dialogService.ShowDialogSafe("TransactionSuccessSellOnCreditView", parameters, (r) =>
            {
                if (transaction.multi_channel_payment)
                {
                    SafeRequestClose(new DialogResult(ButtonResult.Cancel));
                    return;
                }
                string type = GetFilterType(SelectedFilterSellOnCredit);
                LoadData(type);
            });
            SendTrackAnlytics("PaymentReceiptInvoice");
        }

        /// <summary>
        /// Opens the full receipt view for the delivery document of a row, after a view-access
        /// check. Errors clear the loading flag and alert.
        /// </summary>
        private async void OnPreviewReceiptDeliveryABB(TaxInvoiceUsingTransactionHistory taxInvoice)
        {
            if (CheckPermission(Permission != null && Permission.sale_on_credit_access))
            {
                try
                {
                    DialogParameters parameters = new DialogParameters();
                    TitleData titleOnBill;
                    // Page type: Delivery when the shop is VAT-registered without merged bills,
                    // Bill when the row has create_from 2, Delivery otherwise.
                    if (ShopSetting.register_vat && !ShopSetting.merge_bill)
                    {
                        titleOnBill = new TitleData { title_th = "ใบกำกับภาษี/ใบส่งของ/ใบแจ้งหนี้", title_en = "TAX INVOICE/DELIVERY ORDER/DEBIT NOTE" };
                        parameters.Add("PreviewPageType", (int)PreviewPageType.Delivery);
                    }
                    else if (taxInvoice.create_from == 2)
                    {
                        titleOnBill = new TitleData { title_th = "ใบวางบิล/ใบแจ้งหนี้", title_en = "BILLING NOTE/DEBIT NOTE" };
                        parameters.Add("PreviewPageType", (int)PreviewPageType.Bill);
                    }
                    else
                    {
                        titleOnBill = new TitleData { title_th = "ใบส่งของ/ใบแจ้งหนี้", title_en = "DELIVERY ORDER/DEBIT NOTE" };
                        parameters.Add("PreviewPageType", (int)PreviewPageType.Delivery);
                    }
                    // The row is cloned so that changing the displayed code does not alter the
                    // list row.
                    TaxInvoiceUsingTransactionHistory tmpTaxInvoice = ObjectCopier.Clone(taxInvoice);
                    // The credit-delivery code is shown when the transaction has one, otherwise
                    // the row's own code.
                    tmpTaxInvoice.code = taxInvoice.transaction.reference_credit_delivery != null ? taxInvoice.transaction.reference_credit_delivery.code : taxInvoice.code;
                    ShowLoading();
                    TransactionData transactionData = await _repository.LoadTransactionByIDAsync(taxInvoice.transaction._id);
                    string referenceId = transactionData.reference_credit_delivery != null ? transactionData.reference_credit_delivery.reference_id : "";

                    HideLoading();
                    if (transactionData == null)
                    {
                        return;
                    }
                    // A JSON round trip converts the loaded TransactionData into the
                    // TransactionHistory shape that the receipt view takes.
                    TransactionHistory transaction = JsonConvert.DeserializeObject<TransactionHistory>(JsonConvert.SerializeObject(transactionData));

                    bool isTaxInclusive = transaction.setting_shop_tax_inclusive;
                    Member taxMember = transaction.buyer_detail;
                    int roundingRule = transaction.order_price_rounding_rule;
                    double roundingValue = transaction.order_price_rounding_rule_value;
                    // Adjusts the order list in place for the receipt using the transaction's
                    // rounding rules, ceiling status and tax-inclusive setting.
                    ShopHelper.Instance.HandleUpdateOrderListForReceipt(transaction.order_list, taxMember, roundingRule, roundingValue, transaction.ceiling_status, isTaxInclusive, transaction.order_discount_rounding_rule, transaction.order_discount_rounding_rule_value);
                    parameters.Add("isCreditDelivery", true);
                    parameters.Add("FullTaxCode", tmpTaxInvoice.code);
                    parameters.Add("CreatedAt", tmpTaxInvoice.create);
                    parameters.Add("TransactionHistory", transaction);
                    parameters.Add("TaxMember", tmpTaxInvoice.member_detail);
                    parameters.Add("SelectedTaxType", tmpTaxInvoice.status);
                    parameters.Add("ShopSetting", ShopSetting);
                    _dialogService.ShowDialogSafe("ReceiptFullView", parameters, (r) =>
                    {
                        return;
                    });
                }
                catch (Exception ex)
                {
                    HideLoading();
                    ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                }
                // Recorded whenever access passes, even when the preview failed.
                SendTrackAnlytics("PreviewBill");
            }
        }

        /// <summary>
        /// Opens the preview page for the delivery document of a row, with the same page-type rule
        /// as the receipt-view version. The clone carries the transaction's comment as its note.
        /// </summary>
        private async void OnPreviewReceiptDeliveryFull(TaxInvoiceUsingTransactionHistory taxInvoice)
        {
            if (CheckPermission(Permission != null && Permission.sale_on_credit_access))
            {
                try
                {
                    ShowLoading();
                    DialogParameters parameter = new DialogParameters();
                    TitleData titleOnBill;
                    if (ShopSetting.register_vat && !ShopSetting.merge_bill)
                    {
                        titleOnBill = new TitleData { title_th = "ใบกำกับภาษี/ใบส่งของ/ใบแจ้งหนี้", title_en = "TAX INVOICE/DELIVERY ORDER/DEBIT NOTE" };
                        parameter.Add("PreviewPageType", (int)PreviewPageType.Delivery);
                    }
                    else if (taxInvoice.create_from == 2)
                    {
                        titleOnBill = new TitleData { title_th = "ใบวางบิล/ใบแจ้งหนี้", title_en = "BILLING NOTE/DEBIT NOTE" };
                        parameter.Add("PreviewPageType", (int)PreviewPageType.Bill);
                    }
                    else
                    {
                        titleOnBill = new TitleData { title_th = "ใบส่งของ/ใบแจ้งหนี้", title_en = "DELIVERY ORDER/DEBIT NOTE" };
                        parameter.Add("PreviewPageType", (int)PreviewPageType.Delivery);
                    }
                    TaxInvoiceUsingTransactionHistory tmpTaxInvoice = ObjectCopier.Clone(taxInvoice);
                    tmpTaxInvoice.code = taxInvoice.transaction.reference_credit_delivery != null ? taxInvoice.transaction.reference_credit_delivery.code : taxInvoice.code;
                    // The reference id is the row code only for VAT-registered shops, and empty
                    // otherwise.
                    string referenceId = ShopSetting.register_vat ? taxInvoice.code : "";

                    TransactionData transactionData = await _repository.LoadTransactionByIDAsync(taxInvoice.transaction._id);

                    HideLoading();

                    tmpTaxInvoice.note = transactionData.comment;
                    parameter.Add("ShopSetting", ShopSetting);
                    parameter.Add("TitleOnBill", titleOnBill);
                    // The clone goes to the preview as JSON, so the view gets the displayed code
                    // and note without touching the list row.
                    parameter.Add("DataOnBill", JsonConvert.SerializeObject(tmpTaxInvoice));
                    parameter.Add("TransactionDataOnBill", transactionData);
                    parameter.Add("BillReference", "");
                    parameter.Add("ReferenceId", referenceId);
                    parameter.Add("ReferenceType", "1");
                    parameter.Add("BillType", "");
                    _dialogService.ShowDialogSafe("PreviewPageView", parameter, (r) =>
                    {
                        return;
                    });
                }
                catch (Exception ex)
                {
                    HideLoading();
                    ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                }
                SendTrackAnlytics("PreviewBill");
            }
        }

        /// <summary>
        /// Opens the payment history of a row. Rows without a transaction are ignored before the
        /// access check, so no denial alert is shown for them.
        /// </summary>
        private void OnPaymentHistory(TaxInvoiceUsingTransactionHistory taxInvoice)
        {
            if (taxInvoice == null || taxInvoice.transaction == null)
            {
                return;
            }
            if (!CheckPermission(Permission != null && Permission.sale_on_credit_access))
            {
                return;
            }
            try
            {
                DialogParameters parameter = new DialogParameters();
                parameter.Add("TaxInvoice", taxInvoice);
                parameter.Add("ShopSetting", ShopSetting);
                _dialogService.ShowDialogSafe("PaymentHistorySellOnCreditView", parameter, (r) =>
                {
                    return;
                });
            }
            catch (Exception ex)
            {
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }
        /// <summary>
        /// Prints the abbreviated receipt of a row by publishing PrintReceiptSentEvent with
        /// isForcePrint set. No preview dialog is opened.
        /// </summary>
        private async void OnPreviewReceiptABB(TaxInvoiceUsingTransactionHistory taxInvoice)
        {
            try
            {
                ShowLoading();
                TransactionData transactionData = await _repository.LoadTransactionByIDAsync(taxInvoice.transaction._id);
                string referenceId = transactionData.reference_receipt != null ? transactionData.reference_receipt._id : "";
                // A transaction with no receipt reference shows a "document number not found"
                // alert and stops.
                if (string.IsNullOrWhiteSpace(referenceId))
                {
                    HideLoading();
                    ShowAlertMessage("ไม่พบเลขที่เอกสารนี้", "DialogConfirmErrorCommonTitle".Translate());
                    return;
                }
                InfoResponseList<ReceiptInvoiceExcludeTransaction> receiptInvoiceList = await _repository.GetReceiptInvoiceByID(referenceId);
                // The first receipt returned for the reference id is used.
                ReceiptInvoiceExcludeTransaction receiptInvoice = receiptInvoiceList.data[0];
                HideLoading();
                PrintReceiptType printReceiptType = PrintReceiptType.Receipt;
                bool isTaxInclusive = transactionData.setting_shop_tax_inclusive;
                Member taxMember = transactionData.buyer_detail;
                int roundingRule = transactionData.order_price_rounding_rule;
                double roundingValue = transactionData.order_price_rounding_rule_value;
                ShopHelper.Instance.HandleUpdateOrderListForReceipt(transactionData.order_list, taxMember, roundingRule, roundingValue, transactionData.ceiling_status, isTaxInclusive, transactionData.order_discount_rounding_rule, transactionData.order_discount_rounding_rule_value);
                // The printed transaction carries the receipt code in place of its own code.
                transactionData.code = receiptInvoice.code;
                PrintReceipt printReceipt = new PrintReceipt
                {
                    transaction = transactionData,
                    type = printReceiptType,
                    installmentsHistory = receiptInvoice.installments_history.ToList(),
                    isForcePrint = true
                };
                _ea.GetEvent<PrintReceiptSentEvent>().Publish(printReceipt);
                SendTrackAnlytics("PrintReceipt");
            }
            catch (Exception ex)
            {
                HideLoading();
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Previews the full receipt of a row in the credit-sale preview page. It looks up the
        /// receipt through the transaction's receipt reference, as OnPreviewReceiptABB does.
        /// </summary>
        private async void OnPreviewReceiptFull(TaxInvoiceUsingTransactionHistory taxInvoice)
        {
            if (CheckPermission(Permission != null && Permission.sale_on_credit_access))
            {
                try
                {
                    ShowLoading();
                    TransactionData transactionData = await _repository.LoadTransactionByIDAsync(taxInvoice.transaction._id);
                    string referenceId = transactionData.reference_receipt != null ? transactionData.reference_receipt._id : "";
                    if (string.IsNullOrWhiteSpace(referenceId))
                    {
                        HideLoading();
                        ShowAlertMessage("ไม่พบเลขที่เอกสารนี้", "DialogConfirmErrorCommonTitle".Translate());
                        return;
                    }
                    InfoResponseList<ReceiptInvoiceExcludeTransaction> receiptInvoiceList = await _repository.GetReceiptInvoiceByID(referenceId);
                    ReceiptInvoiceExcludeTransaction receiptInvoice = receiptInvoiceList.data[0];
                    HideLoading();
                    TitleData titleOnBill = new TitleData { title_th = "ใบเสร็จรับเงิน", title_en = "RECEIPT" };
                    string billReference = "";
                    DialogParameters parameters = new DialogParameters
                    {
                        { "PreviewPageType", (int)PreviewPageType.ReceiptSellOnCredit },
                        { "TitleOnBill", titleOnBill },
                        { "DataOnBill", JsonConvert.SerializeObject(receiptInvoice) },
                        { "ReceiptInvoiceExcludeTransaction", receiptInvoice },
                        { "TransactionDataOnBill", transactionData },
                        { "BillReference", billReference },
                        { "ReferenceType", "1" },
                        { "ReferenceId", receiptInvoice.reference_id },
                        { "BillType", "" },

                    };
                    _dialogService.ShowDialogSafe("PreviewPageSellOnCreditView", parameters,
                    (r) =>
                    {
                        return;
                    });
                }
                catch (Exception ex)
                {
                    HideLoading();
                    ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                }
            }
        }

        /// <summary>
        /// Builds the same receipt preview as OnPreviewReceiptFull, from the same receipt reference
        /// and with the same page type and title.
        /// </summary>
        private async void OnPreviewTaxInvoiceABB(TaxInvoiceUsingTransactionHistory taxInvoice)
        {
            if (CheckPermission(Permission != null && Permission.sale_on_credit_access))
            {
                try
                {
                    ShowLoading();
                    TransactionData transactionData = await _repository.LoadTransactionByIDAsync(taxInvoice.transaction._id);
                    string referenceId = transactionData.reference_receipt != null ? transactionData.reference_receipt._id : "";
                    if (string.IsNullOrWhiteSpace(referenceId))
                    {
                        HideLoading();
                        ShowAlertMessage("ไม่พบเลขที่เอกสารนี้", "DialogConfirmErrorCommonTitle".Translate());
                        return;
                    }
                    InfoResponseList<ReceiptInvoiceExcludeTransaction> receiptInvoiceList = await _repository.GetReceiptInvoiceByID(referenceId);
                    ReceiptInvoiceExcludeTransaction receiptInvoice = receiptInvoiceList.data[0];
                    HideLoading();
                    TitleData titleData = new TitleData { title_th = "ใบเสร็จรับเงิน", title_en = "RECEIPT" };

                    string billReference = "";
                    DialogParameters parameters = new DialogParameters
                    {
                        { "PreviewPageType", (int)PreviewPageType.ReceiptSellOnCredit },
                        { "TitleOnBill", titleData },
                        { "DataOnBill", JsonConvert.SerializeObject(receiptInvoice) },
                        { "ReceiptInvoiceExcludeTransaction", receiptInvoice },
                        { "TransactionDataOnBill", transactionData },
                        { "BillReference", billReference },
                        { "ReferenceType", "1" },
                        { "ReferenceId", receiptInvoice.reference_id},
                        { "BillType", "" }
                    };
                    _dialogService.ShowDialogSafe("PreviewPageSellOnCreditView", parameters,
                    (r) =>
                    {
                        return;
                    });
                }
                catch (Exception ex)
                {
                    HideLoading();
                    ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                }
            }
        }

        /// <summary>
        /// Previews the tax invoice of a row. The lookup goes through reference_tax_invoice, so a
        /// transaction without one shows the "not found" alert.
        /// </summary>
        private async void OnPreviewTaxInvoiceFull(TaxInvoiceUsingTransactionHistory taxInvoice)
        {
            if (CheckPermission(Permission != null && Permission.sale_on_credit_access))
            {
                try
                {
                    ShowLoading();
                    TransactionData transactionData = await _repository.LoadTransactionByIDAsync(taxInvoice.transaction._id);
                    string referenceId = transactionData.reference_tax_invoice != null ? transactionData.reference_tax_invoice._id : "";
                    if (string.IsNullOrWhiteSpace(referenceId))
                    {
                        HideLoading();
                        ShowAlertMessage("ไม่พบเลขที่เอกสารนี้", "DialogConfirmErrorCommonTitle".Translate());
                        return;
                    }
                    InfoResponseList<TaxInvoice> receiptInvoiceList = await _repository.GetTaxInvoiceByID(referenceId);
                    TaxInvoice receiptInvoice = receiptInvoiceList.data[0];
                    HideLoading();
                    TitleData titleOnBill = new TitleData { title_th = "ใบกำกับภาษี", title_en = "TAX INVOICE" };

                    string billReference = "";
                    DialogParameters parameters = new DialogParameters
                    {
                        { "PreviewPageType", (int)PreviewPageType.Tax },
                        { "TitleOnBill", titleOnBill },
                        { "DataOnBill", JsonConvert.SerializeObject(receiptInvoice) },
                        { "ReceiptInvoice", JsonConvert.DeserializeObject<ReceiptInvoice>(JsonConvert.SerializeObject(receiptInvoice))},
                        { "TransactionDataOnBill", transactionData },
                        { "BillReference", billReference },
                        { "ReferenceType", "1" },
                        { "ReferenceId", receiptInvoice.reference_id  },
                        { "BillType", ""}
                    };
                    _dialogService.ShowDialogSafe("PreviewPageSellOnCreditView", parameters,
                    (r) =>
                    {
                        return;
                    });
                }
                catch (Exception ex)
                {
                    HideLoading();
                    ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                }
            }
        }
        /// <summary>
        /// Builds a text summary of a row's transaction and copies it to the clipboard, then
        /// confirms in the root dialog host. Any failure only clears the loading flag; no alert is
        /// shown.
        /// </summary>
        private async void OnShareInClipBoardFromHistoryCommand(TaxInvoiceUsingTransactionHistory taxInvoice)
        {
            try
            {
                ShowLoading();
                TransactionData transactionData = await _repository.LoadTransactionByIDAsync(taxInvoice.transaction._id);
                int version_code = transactionData.version_code;
                HideLoading();
                TemplateReceiptAbbreviate templateReceiptAbbreviate = Utility.Instance.GetTemplateReceiptAbbreviate(ShopSetting);
                List<Product> productList = Utility.Instance.DeserializeObjectList<Product>(Utility.Instance.SerializeObject(transactionData.order_list));
                int decimalPlaces = Utility.Instance.ShopCurrency.decimal_places;
                // Transactions with version_code 2 or higher use their stored VAT total. Older
                // ones have VAT computed from the subtotals and the grand total at the shop's
                // decimal places.
                double vatTotal = version_code >= 2 ? transactionData.total_vat : ShopHelper.Instance.GetVatForReceipt(transactionData.sub_total_exclude_vat, transactionData.sub_total, transactionData.grand_total, decimalPlaces);
                // For version 2 and up, the VAT-exclusive rounding is used when it is non-zero,
                // otherwise the plain rounding. Older versions always use the plain rounding.
                double sumRounding = version_code >= 2 ? transactionData.rounding_amount_exclude_vat != 0 ? transactionData.rounding_amount_exclude_vat : transactionData.rounding_amount : transactionData.rounding_amount;
                string billReference = "";
                if (transactionData != null)
                {
                    billReference = transactionData.reference_credit_delivery != null ? transactionData.reference_credit_delivery.code : transactionData.code;
                }
                // The VAT-exclusive merchant fee is preferred when it is non-zero.
                double merchantFeeTotalExVat = transactionData.merchant_fee_total_exclude_vat != 0 ? transactionData.merchant_fee_total_exclude_vat : transactionData.merchant_fee_total;
                string[] lineText = Utility.Instance.GetTextOrders(transactionData.staff_detail, transactionData.buyer_detail, productList, transactionData.grand_total, vatTotal, transactionData.discount, transactionData.service_charge_percent, transactionData.service_charge_total, transactionData.merchant_fee, merchantFeeTotalExVat, sumRounding, transactionData.rounding_amount, "", transactionData.comment, templateReceiptAbbreviate, transactionData.segment_detail_type, ShopSetting, !transactionData.setting_shop_tax_inclusive, true, transactionData.reference_credit_delivery != null, transactionData.segment_detail_type_list.Count > 1, billReference);
                // Lines are joined with "\n" before copying.
                Clipboard.SetText(String.Join("\n", lineText));
                await Utility.Instance.ShowAlertDialogAsync("", "DialogConfirmShareReceiptToLineTitle".Translate(), "", "RootDialogHost", null);
            }
            catch (Exception)
            {
                HideLoading();
                return;
            }
        }
        /// <summary>
        /// Opens the calendar for the start date. On OK it stores the picked day at midnight and
        /// reloads the custom window from page 1.
        /// </summary>
        private void OnStartDate()
        {
            DialogParameters parameters = new DialogParameters();
            parameters.Add("CurrentDate", StartDate);
            parameters.Add("EndDate", EndDate);
            parameters.Add("Type", "start");
            _dialogService.ShowDialogSafe("CalendarView", parameters, (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    try
                    {
                        CurrentPage = 1;
                        DateTime currentDate = r.Parameters.GetValue<DateTime>("CurrentDate");
                        // A picked day P at midnight becomes, through LoadData's custom branch, a
                        // window starting at P-1 17:00:00.
                        StartDate = currentDate;

                        LoadData("customs");
                    }
                    catch (Exception ex)
                    {
                        ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                    }
                }
            });
        }

        /// <summary>
        /// Opens the calendar for the end date. On OK it stores the day, keeps the start no later
        /// than the end and limits the range to six months before reloading the custom window.
        /// </summary>
        private void OnEndDate()
        {
            DialogParameters parameters = new DialogParameters();
            parameters.Add("CurrentDate", EndDate);
            parameters.Add("EndDate", EndDate);
            parameters.Add("Type", "end");
            _dialogService.ShowDialogSafe("CalendarView", parameters, (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    try
                    {
                        CurrentPage = 1;
                        DateTime currentDate = r.Parameters.GetValue<DateTime>("CurrentDate");
                        EndDate = currentDate;
                        // Picking an end before the start moves the start to the same day.
                        if (EndDate < StartDate)
                        {
                            StartDate = EndDate;
                        }
                        // The limit is the day count between EndDate and the same day six months
                        // earlier, so it follows month lengths. Example: with a start eight months
                        // back, the start is moved to six months before the end.
                        double value = (EndDate - (EndDate.AddMonths(-6))).TotalDays;
                        double calculate = (EndDate - StartDate).TotalDays;
                        if (calculate > value)
                        {
                            StartDate = EndDate.AddMonths(-6);
                        }

                        LoadData("customs");
                    }
                    catch (Exception ex)
                    {
                        ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                    }
                }
            });
        }

        /// <summary>
        /// Loads a row's transaction and closes this dialog with OK and a "ReorderTransaction"
        /// parameter for the caller to act on.
        /// </summary>
        private async void OnReorderFromHistoryCommand(TaxInvoiceUsingTransactionHistory taxInvoice)
        {
            try
            {
                DialogParameters parameters = new DialogParameters();
                TransactionData transaction = await _repository.LoadTransactionByIDAsync(taxInvoice.transaction._id);
                parameters.Add("ReorderTransaction", transaction);
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
            }
            catch (Exception ex)
            {
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }
        /// <summary>
        /// Cancels a bill after several checks: the shop's VAT registration must match the bill's,
        /// edit access is required, and an unpaid installment bill is refused. It then loads the
        /// transaction and opens the cancel dialog.
        /// </summary>
        private async void OnCancelSellOnCredit(TaxInvoiceUsingTransactionHistory taxInvoice)
        {
            // A bill created under a different VAT status cannot be cancelled, and the user sees a
            // fixed message.
            if (ShopSetting.register_vat == taxInvoice.transaction.register_vat)
            {
                if (CheckPermission(Permission != null && Permission.sale_on_credit_edit_access))
                {
                    // Installment bills can be cancelled only once fully paid.
                    if (taxInvoice.transaction.installment_status && !taxInvoice.paid)
                    {
                        ShowAlertMessage("ไม่สามารถยกเลิกได้ เนื่องจากรายการนี้ยังชำระเงินไม่ครบ", "");
                        return;
                    }
                    TransactionData transactionData;
                    try
                    {
                        ShowLoading();
                        transactionData = await _repository.LoadTransactionByIDAsync(taxInvoice.transaction._id);
                        HideLoading();
                    }
                    catch (Exception ex)
                    {
                        HideLoading();
                        ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                        return;
                    }
                    // The row's note is refreshed from the transaction, because ConfirmCancelBill
                    // builds the new note from it.
                    taxInvoice.note = transactionData.comment;
                    DialogParameters parameters = new DialogParameters();
                    // Only transactions with a non-zero segment_type ask the cancel dialog for
                    // payment details, and they also pass the original payment segment.
                    parameters.Add("NeedSegmentPaymentDetail", transactionData.segment_type != 0);
                    if (transactionData.segment_type != 0)
                    {
                        parameters.Add("InputSegmentDetailType", transactionData.segment_detail_type);
                    }
                    parameters.Add("TaxInvoice", taxInvoice);
                    parameters.Add("isNotifyLineWhenCancel", isNotifyLineWhenCancel);
                    parameters.Add("LineNotifyToken", LineNotifyToken);
                    _dialogService.ShowDialogSafe("CancelBillDialogView", parameters, (r) =>
                    {
                        if (r.Result == ButtonResult.OK)
                        {
                            string note = r.Parameters.GetValue<string>("Note");
                            SegmentDetail paymentSegmentDetail = null;
                            // When the dialog returns no payment segment, the transaction's
                            // original segment is used.
                            if (r.Parameters.ContainsKey("PaymentSegmentDetail"))
                            {
                                paymentSegmentDetail = r.Parameters.GetValue<SegmentDetail>("PaymentSegmentDetail");
                            }
                            else
                            {
                                paymentSegmentDetail = transactionData.segment_detail_type;
                            }
                            ConfirmCancelBill(taxInvoice, transactionData, paymentSegmentDetail, note);
                            SendTrackAnlytics("CancelSellOnCredit");
                        }
                    });
                }
            }
            else
            {
                ShowAlertMessage("ไม่สามารถยกเลิกได้ เนื่องจากรายการนี้สร้างก่อนจะมีการเปลี่ยนสถานะภาษี", "");
            }
        }


        /// <summary>
        /// Merges the cancel note with the existing note and cancels the tax invoice for
        /// VAT-registered shops or the delivery invoice otherwise. On success it shows a toast and
        /// reloads.
        /// </summary>
        private async void ConfirmCancelBill(TaxInvoiceUsingTransactionHistory taxInvoice, TransactionData transaction, SegmentDetail segmentDetail, string note)
        {
            try
            {
                ShowLoading();
                string tmpNote = "";
                // Note merge example: the old note "Old, Updated from X" lowercases and splits on
                // ", updated from" into "old" and " x". The first part becomes "New, Updated
                // from", and the join gives "New, Updated from x"; the kept tail stays lowercased.
                if (taxInvoice.note.ToLower().Contains("updated from") && taxInvoice.note.ToLower().Contains(","))
                {
                    string[] textedNote = taxInvoice.note.ToLower().Split(new string[] { ", updated from" }, StringSplitOptions.None);
                    textedNote[0] = note + ", Updated from";
                    tmpNote = string.Join("", textedNote);
                }
                else if (taxInvoice.note.ToLower().Contains("updated from"))
                {
                    // A note with "updated from" but no comma is kept whole after the new note and
                    // ", ".
                    tmpNote = note + ", " + taxInvoice.note;
                }
                else
                {
                    tmpNote = note;
                }
                if (ShopSetting.register_vat)
                {
                    // The reference used follows the shop's VAT status. OnCancelSellOnCredit
                    // already required it to match the bill's.
                    InfoResponseList<dynamic> response = await _repository.CancelTaxInvoiceAsync(transaction.reference_tax_invoice._id, segmentDetail, tmpNote);
                    if (response.success == 1)
                    {
                        notifier.ShowSuccess("ยกเลิกใบกำกับภาษีสำเร็จ");
                        string type = GetFilterType(SelectedFilterSellOnCredit);
                        // Reloads without its own loading flag, because this method raised it and
                        // clears it after the branch.
                        await LoadData(type, false);
                    }
                    else
                    {
                        ShowAlertMessage(response.message, "DialogConfirmErrorCommonTitle".Translate());
                    }
                }
                else
                {
                    InfoResponseList<dynamic> response = await _repository.CancelDeliveryInvoiceAsync(transaction.reference_credit_delivery._id, segmentDetail, tmpNote);
                    if (response.success == 1)
                    {
                        notifier.ShowSuccess("ยกเลิกใบส่งของ/ใบแจ้งหนี้ สำเร็จ");
                        string type = GetFilterType(SelectedFilterSellOnCredit);
                        await LoadData(type, false);
                    }
                    else
                    {
                        ShowAlertMessage(response.message, "DialogConfirmErrorCommonTitle".Translate());
                    }
                }
                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
            // Runs after success and failure alike, so the paging buttons follow the reload.
            UpdateCanExecuteButton();
        }
        /// <summary>
        /// Raises CanExecuteChanged on all four paging commands so the view re-evaluates them
        /// against CurrentPage and TotalPages.
        /// </summary>
        private void UpdateCanExecuteButton()
        {
            FirstCommand.RaiseCanExecuteChanged();
            PreviousCommand.RaiseCanExecuteChanged();
            NextCommand.RaiseCanExecuteChanged();
            LastCommand.RaiseCanExecuteChanged();
        }
        private TransactionHistory GetTransaction(TaxInvoiceUsingTransactionHistory taxInvoice)
        {
            var tmpTransaction = ObjectCopier.Clone(taxInvoice.transaction);
            tmpTransaction.status = "cancel";
            tmpTransaction.comment = taxInvoice.note;
            tmpTransaction.return_date = Utility.Instance.GetDateTimeCurrent();
            tmpTransaction.staff_return_product = StaffData;
            tmpTransaction.return_segment_detail_type = new SegmentDetail { pay_type = 0, price = 0 };
            return tmpTransaction;
        }

        private CreditMemorandum GetCreditMemorandum(TaxInvoiceUsingTransactionHistory taxInvoice)
        {
            string referenceId = "";
            if (taxInvoice.transaction != null && taxInvoice.transaction.reference_tax_invoice != null)
            {
                referenceId = taxInvoice.transaction.reference_tax_invoice._id;
            }
            var tmpCreditMemorandum = new CreditMemorandum
            {
                member = taxInvoice.member_detail,
                member_detail = taxInvoice.member_detail,
                transaction = taxInvoice.transaction,
                note = taxInvoice.note,
                status = taxInvoice.status,
                reference_id = referenceId
            };
            return tmpCreditMemorandum;
        }
        /// <summary>
        /// ShowLoading and HideLoading only toggle the bound isLoading flag. They are not counted,
        /// so one HideLoading clears every earlier ShowLoading.
        /// </summary>
        private void ShowLoading()
        {
            isLoading = true;
        }
        /// <summary>
        /// Toast notifier placed at the bottom-left of the main window with a 10-pixel offset. It
        /// keeps up to 5 toasts for 3 seconds each and uses the application dispatcher, so
        /// Application.Current must exist when this view model is created.
        /// </summary>
        private SafeNotifier notifier = new SafeNotifier(cfg =>
        {
            cfg.PositionProvider = new SafeWindowPositionProvider(
                Application.Current.MainWindow,
                Corner.BottomLeft, 10, 10);

            cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(
                TimeSpan.FromSeconds(3),
                MaximumNotificationCount.FromCount(5));

            cfg.Dispatcher = Application.Current.Dispatcher;
        });
        private void HideLoading()
        {
            isLoading = false;
        }

        /// <summary>
        /// Shows an alert in this dialog's host without awaiting it, so callers continue right
        /// away.
        /// </summary>
        private void ShowAlertMessage(string message, string title)
        {
            Utility.Instance.ShowAlertDialogAsync(title, message, "", SELL_ON_CREDIT_DIALOG_HOST, null);
        }

        /// <summary>
        /// Sends an App Center event named "SellOnCreditView" with the action as its "EventAction"
        /// attribute.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Dictionary<string, string> eventAttributes = new Dictionary<string, string>
            {
                { "EventAction", eventAction }
            };

            Analytics.TrackEvent("SellOnCreditView", eventAttributes);
        }

        /// <summary>
        /// Sends the same event with the "Navigate" action. OnDialogOpened sends it once setup
        /// succeeds.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Dictionary<string, string> eventAttributes = new Dictionary<string, string>
            {
                { "EventAction", "Navigate" }
            };
            Analytics.TrackEvent("SellOnCreditView", eventAttributes);
        }
        public event Action<IDialogResult> RequestClose;
        /// <summary>
        /// Raises RequestClose at most once. An InvalidOperationException from the close is logged
        /// and ignored instead of propagating.
        /// </summary>
        private void SafeRequestClose(IDialogResult dialogResult)
        {
            if (_isClosingDialog) return;
            _isClosingDialog = true;

            try
            {
                RequestClose?.Invoke(dialogResult);
            }
            catch (System.InvalidOperationException expIO)
            {
                Serilog.Log.Information($"SafeRequestClose ignored: {expIO.Message}");
            }
        }

        /// <summary>
        /// The dialog can always be closed; there is no unsaved state to confirm.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Unsubscribes from settings updates, stops the recent-payment timer and marks the dialog
        /// closed, so pending refresh callbacks do nothing.
        /// </summary>
        public void OnDialogClosed()
        {
            _ea.GetEvent<CashDrawerSettingsSentEvent>().Unsubscribe(CashDrawerSettingsSubscribe);
            StopRecentPaymentTimer();
            _isDialogClosed = true;
        }
        private TransactionData _transaction;

        /// <summary>
        /// Transaction passed in when the dialog opens. LoadData reads it after each list request
        /// returns and clears it once it has opened the matching row's payment dialog.
        /// </summary>
        public TransactionData Transaction
        {
            get { return _transaction; }
            set { SetProperty(ref _transaction, value); }
        }

        /// <summary>
        /// Prepares the dialog from its parameters and local stores, then starts the first loads.
        /// Errors show an alert after a short delay.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");
            // Reset here so that refreshes work again if the same instance is opened after a
            // close.
            _isDialogClosed = false;
            StartRecentPaymentTimer();
            try
            {
                if (parameters.ContainsKey("Title"))
                {
                    Title = parameters.GetValue<string>("Title");
                }
                SolveNorettings = Utility.Instance.SolveNorettings;
                // Example widths: a 1366-pixel screen gives 1250, 1000 to 1024 pixels gives 1000,
                // and 800 gives 700.
                WidthModal = SystemParameters.PrimaryScreenWidth > 1024 ? 1250 : SystemParameters.PrimaryScreenWidth < 1000 ? 700 : 1000;
                List<Printer> listData = await SQLiteHelper.Instance.GetPrinterAllAsync();
                // The default enabled printer is used. Without one, an empty Printer is stored, so
                // SelectedPrinter is never null for the cash-drawer code.
                Printer printer = listData.Where(item => item.isEnablePrinter && item.isDefault).FirstOrDefault();
                SelectedPrinter = printer != null ? printer : new Printer();

                StaffData = _realmManager.GetStaff();
                ShopSetting = parameters.GetValue<Shop>("ShopSetting");
                BankAccountList = _realmManager.GetBankAccountAll();
                OnlinePaymentList = _realmManager.GetOnlinePaymentAll();
                CreditCardList = _realmManager.GetCreditCardTypeAll();
                BankList = _realmManager.GetBankAll();
                PackageBalance = Utility.Instance.PackageBalance;

                // Each of these assignments starts a load through its setter. The version counter
                // lets only the last one apply.
                SelectedFilterSellOnCredit = 0;
                SearchText = "";
                if (parameters.ContainsKey("SelectedMember"))
                {
                    string memberName = parameters.GetValue<string>("SelectedMember");
                    SearchText = memberName;
                    // When opened for a member, the search uses the member name and the filter
                    // becomes index 3, the 30 latest days.
                    SelectedFilterSellOnCredit = 3;
                }
                if (parameters.ContainsKey("LineNotifyToken"))
                {
                    LineNotifyToken = parameters.GetValue<string>("LineNotifyToken");
                    // The share button shows only when a non-blank token was passed.
                    isShowShareLineButton = !string.IsNullOrWhiteSpace(LineNotifyToken);
                }
                if (parameters.ContainsKey("isNotifyLineWhenCancel"))
                {
                    isNotifyLineWhenCancel = parameters.GetValue<bool>("isNotifyLineWhenCancel");
                }
                if (parameters.ContainsKey("Transaction"))
                {
                    Transaction = parameters.GetValue<TransactionData>("Transaction");
                }
                if (parameters.ContainsKey("isEDCConnected"))
                {
                    isEDCConnected = parameters.GetValue<bool>("isEDCConnected");
                }
                if (parameters.ContainsKey("EDCPaymentList"))
                {
                    EDCPaymentList = parameters.GetValue<List<EDCPayment>>("EDCPaymentList");
                }
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                await Task.Delay(300);
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }
        /// <summary>
        /// Shows an access-denied alert when access is false, and returns access unchanged so
        /// callers can branch on it.
        /// </summary>
        private bool CheckPermission(bool access)
        {
            if (!access)
            {
                ShowAlertMessage("คุณไม่มีสิทธิ์เข้าถึงข้อมูล", "DialogConfirmErrorCommonTitle".Translate());
            }
            return access;
        }
        /// <summary>
        /// First and Previous are enabled only past page 1.
        /// </summary>
        private bool OnCanExecuteFirstPage()
        {
            return CurrentPage > 1;
        }

        private bool OnCanExecutePreviousPage()
        {
            return CurrentPage > 1;
        }

        /// <summary>
        /// Next is enabled while pages remain after CurrentPage.
        /// </summary>
        private bool OnCanExecuteNextPage()
        {
            return TotalPages > CurrentPage;
        }

        /// <summary>
        /// Last is enabled on any page other than the last.
        /// </summary>
        private bool OnCanExecuteLastPage()
        {
            return !(CurrentPage == TotalPages);
        }

        /// <summary>
        /// The paging handlers set CurrentPage, reload the current filter with the loading flag and
        /// record an analytics event. The load is not awaited, and UpdateCanExecuteButton runs when
        /// it finishes.
        /// </summary>
        private void OnShowFirstPage()
        {
            CurrentPage = 1;
            string type = GetFilterType(SelectedFilterSellOnCredit);

            LoadData(type);
            SendTrackAnlytics("ShowFirstPage");
        }

        private void OnShowPreviousPage()
        {
            // Relies on the Previous can-execute predicate to keep CurrentPage from going below 1.
            CurrentPage -= 1;
            string type = GetFilterType(SelectedFilterSellOnCredit);

            LoadData(type);
            SendTrackAnlytics("ShowPreviousPage");
        }

        private void OnShowNextPage()
        {
            CurrentPage += 1;
            string type = GetFilterType(SelectedFilterSellOnCredit);

            LoadData(type);
            SendTrackAnlytics("ShowNextPage");
        }

        private void OnShowLastPage()
        {
            CurrentPage = TotalPages;
            string type = GetFilterType(SelectedFilterSellOnCredit);

            LoadData(type);
            SendTrackAnlytics("ShowLastPage");
        }
    }
}
