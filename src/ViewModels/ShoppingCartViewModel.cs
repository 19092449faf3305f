/*
 * Drives a dialog that lists e-commerce shopping carts page by page, filtered by status, search
 * term and date range, and lets the user preview a cart, cancel it, or turn it into an order by
 * closing the dialog with a result. Every filter, paging and date action ends in LoadData.
 * LoadData turns the selected range into a window from 17:00 to 16:59:59, queries the repository,
 * and writes the carts, totals and page count back to bound properties. The isInitial flag lets
 * OnDialogOpened set all filters without each setter starting its own load. A request counter lets
 * only the newest load publish its results, and the paging commands are re-evaluated after each
 * successful load.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using solbeto.Extensions;
using solbeto.DatabaseServices;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using System.Windows;

namespace solbeto.ViewModels {
    public class ShoppingCartViewModel : BindableBase, IDialogAware {
        /// <summary>
        /// Passed as the host identifier to every alert, confirm and limit dialog raised from this
        /// view model.
        /// </summary>
        private const string SHOPPING_CART_DIALOG_HOST = "ShoppingCartDialogHost";
        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// True while the sound setting is being persisted; the toggle command's CanExecute returns
        /// its negation, so a second click cannot start an overlapping save.
        /// </summary>
        private bool _isSavingEcommerceNewOrderSound;
        private DelegateCommand _toggleEcommerceNewOrderSoundCommand;

        public bool IsEcommerceNewOrderSoundEnabled {
            get => _isEcommerceNewOrderSoundEnabled;
            set => SetProperty(ref _isEcommerceNewOrderSoundEnabled, value);
        }

        /// <summary>
        /// Created on first access and cached, so the bound command and the one the toggle handler
        /// calls RaiseCanExecuteChanged on are the same instance.
        /// </summary>
        public DelegateCommand ToggleEcommerceNewOrderSoundCommand =>
            _toggleEcommerceNewOrderSoundCommand ?? (_toggleEcommerceNewOrderSoundCommand = new DelegateCommand(OnToggleEcommerceNewOrderSound, () => !_isSavingEcommerceNewOrderSound));

        public string Title => "TitleECommerce".Translate() ?? "";
        private bool _isLoading;

        public bool isLoading {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// Sent unchanged in every list query payload.
        /// </summary>
        private const string SORT_KEY = "timestamp";
        private const string SORT_STATE = "descending";
        /// <summary>
        /// Checked in OnCreateOrder with a strict greater-than: with TotalSales 1001 and no
        /// e-commerce package the order is blocked, while exactly 1000 still passes.
        /// </summary>
        private const int MAX_TOTAL_SALES_PER_DAY = 1000;
        /// <summary>
        /// Incremented at the start of each LoadData call; a load that finds a different value
        /// after an await knows a newer load has started and discards its own results.
        /// </summary>
        private int _latestLoadDataRequestId;
        /// <summary>
        /// Date strings (yyyy-MM-dd) used by the most recent load and replayed by RefreshCommand;
        /// they are null after the dialog opens, which makes LoadData fall back to the selected
        /// filter type.
        /// </summary>
        private string _lastQueryStartDate;
        private string _lastQueryEndDate;

        private int _widthModal;

        public int WidthModal {
            get => _widthModal;
            set => SetProperty(ref _widthModal, value);
        }

        /// <summary>
        /// While true, the filter, page size and search setters only store their value and skip
        /// reloading; a load that completes or fails without being superseded clears it.
        /// </summary>
        private bool _isInitial;

        public bool isInitial {
            get => _isInitial;
            set => SetProperty(ref _isInitial, value);
        }

        /// <summary>
        /// After each load this holds 17:00 of the day before the range start, parsed back from the
        /// query window, rather than the bare picked day.
        /// </summary>
        private DateTime _startDate;

        public DateTime StartDate {
            get => _startDate; set => SetProperty(ref _startDate, value);
        }

        /// <summary>
        /// After each load this holds 16:59:59 of the last day in the range.
        /// </summary>
        private DateTime _endDate;

        public DateTime EndDate {
            get => _endDate; set => SetProperty(ref _endDate, value);
        }

        private List<StringData> _limitPerPageList;

        public List<StringData> LimitPerPageList {
            get => _limitPerPageList;
            set => SetProperty(ref _limitPerPageList, value);
        }

        private StringData _selectedLimitPerPage;

        public StringData SelectedLimitPerPage {
            get => _selectedLimitPerPage;
            set {
                // After initialisation any change resets to page 1 before reloading, because the
                // old page number may not exist under the new page size.
                SetProperty(ref _selectedLimitPerPage, value);
                if (!isInitial) {
                    CurrentPage = 1;
                    LoadData();
                }
            }
        }

        private List<StringData> _filterStatusList;

        public List<StringData> FilterStatusList {
            get => _filterStatusList;
            set => SetProperty(ref _filterStatusList, value);
        }

        private StringData _selectedFilterStatus;

        public StringData SelectedFilterStatus {
            get => _selectedFilterStatus;
            set {
                SetProperty(ref _selectedFilterStatus, value);
                if (!isInitial) {
                    CurrentPage = 1;
                    LoadData();
                }
            }
        }

        private List<StringData> _filterTypeList;

        public List<StringData> FilterTypeList {
            get => _filterTypeList;
            set => SetProperty(ref _filterTypeList, value);
        }

        private StringData _selectedFilterType;

        public StringData SelectedFilterType {
            get => _selectedFilterType;
            set {
                SetProperty(ref _selectedFilterType, value);
                if (!isInitial) {
                    CurrentPage = 1;
                    // Choosing the custom type seeds both dates with today at midnight; LoadData's
                    // custom branch maps this to the same window as "today", from yesterday 17:00
                    // to today 16:59:59.
                    if (value.value.Equals("customs")) {
                        StartDate = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd"));
                        EndDate = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd"));
                    }
                    LoadData();
                }
            }
        }

        private int _currentPage;

        /// <summary>
        /// Neither this setter nor the TotalPages setter reloads; callers set the page and then
        /// call LoadData themselves.
        /// </summary>
        public int CurrentPage {
            get => _currentPage;
            set {
                SetProperty(ref _currentPage, value);
            }
        }

        private int _total;

        public int Total {
            get => _total;
            set => SetProperty(ref _total, value);
        }

        private int _totalPages;

        public int TotalPages {
            get => _totalPages;
            set {
                SetProperty(ref _totalPages, value);
            }
        }

        private string _term;

        public string Term {
            get => _term;
            set {
                // Any change, including clearing through ClearSearchCommand, resets to page 1 and
                // reloads unless initialising; LoadData trims the term and sends whitespace-only
                // input as an empty string.
                SetProperty(ref _term, value);
                if (!isInitial) {
                    CurrentPage = 1;
                    LoadData();
                }
            }
        }

        public DelegateCommand ClearSearchCommand { get; set; }

        private ObservableCollection<ShoppingCart> _shoppingCarts;

        public ObservableCollection<ShoppingCart> ShoppingCarts {
            get => _shoppingCarts; set => SetProperty(ref _shoppingCarts, value);
        }

        private int _totalSales;

        /// <summary>
        /// Today's sales count from LoadTotalSalesShoppingCardPerDayAsync, compared against
        /// MAX_TOTAL_SALES_PER_DAY when an order is created.
        /// </summary>
        public int TotalSales {
            get => _totalSales;
            set => SetProperty(ref _totalSales, value);
        }

        private List<Staff> _staffList;

        public List<Staff> StaffList {
            get => _staffList;
            set => SetProperty(ref _staffList, value);
        }

        private UserPackageBalancesData _packageBalance;

        public UserPackageBalancesData PackageBalance {
            get => _packageBalance;
            set => SetProperty(ref _packageBalance, value);
        }

        private PermissionData _permission;

        /// <summary>
        /// Only set when OnDialogOpened receives a StaffList parameter; while it is null,
        /// OnCreateOrder treats edit access as denied.
        /// </summary>
        public PermissionData Permission {
            get => _permission; set => SetProperty(ref _permission, value);
        }

        public DelegateCommand FirstCommand { get; set; }
        public DelegateCommand PreviousCommand { get; set; }
        public DelegateCommand NextCommand { get; set; }
        public DelegateCommand LastCommand { get; set; }

        private DelegateCommand _refreshCommand;
        public DelegateCommand RefreshCommand => _refreshCommand ?? (_refreshCommand = new DelegateCommand(OnRefresh));

        private DelegateCommand<ShoppingCart> _createOrderCommand;
        public DelegateCommand<ShoppingCart> CreateOrderCommand => _createOrderCommand ?? (_createOrderCommand = new DelegateCommand<ShoppingCart>(OnCreateOrder));

        private DelegateCommand<ShoppingCart> _viewShoppingCartDetailCommand;
        public DelegateCommand<ShoppingCart> ViewShoppingCartDetailCommand => _viewShoppingCartDetailCommand ?? (_viewShoppingCartDetailCommand = new DelegateCommand<ShoppingCart>(OnViewShoppingCartDetail));

        private DelegateCommand<ShoppingCart> _cancelShoppingCartCommand;
        public DelegateCommand<ShoppingCart> CancelShoppingCartCommand => _cancelShoppingCartCommand ?? (_cancelShoppingCartCommand = new DelegateCommand<ShoppingCart>(OnCancelShoppingCart));

        private DelegateCommand _startDateCommand;
        public DelegateCommand StartDateCommand => _startDateCommand ?? (_startDateCommand = new DelegateCommand(OnStartDate));

        private DelegateCommand _endDateCommand;
        public DelegateCommand EndDateCommand => _endDateCommand ?? (_endDateCommand = new DelegateCommand(OnEndDate));

        private DelegateCommand _previousDateCommand;
        public DelegateCommand PreviousDateCommand => _previousDateCommand ?? (_previousDateCommand = new DelegateCommand(OnPreviousDate));

        private DelegateCommand _nextDateCommand;
        public DelegateCommand NextDateCommand => _nextDateCommand ?? (_nextDateCommand = new DelegateCommand(OnNextDate));

        /// <summary>
        /// True once the window after the current one has started, that is when now is at or after
        /// StartDate plus the range length; computed in LoadData.
        /// </summary>
        private bool _canNextDate;
        public bool CanNextDate {
            get => _canNextDate;
            set => SetProperty(ref _canNextDate, value);
        }

        /// <summary>
        /// OnDialogOpened overwrites this from the stored settings and keeps true when none are
        /// available.
        /// </summary>
        private bool _isEcommerceNewOrderSoundEnabled = true;

        public ShoppingCartViewModel(IEventAggregator ea, IDialogService dialogService, IShopsRepository repository) {
            _ea = ea;
            _dialogService = dialogService;
            _repository = repository;

            // Each value is the code sent to the server, except "all", which LoadData turns into a
            // null status so that no status filter is applied.
            FilterStatusList = new List<StringData>();
            FilterStatusList.Add(new StringData() { name = "All".Translate() ?? "", value = "all" });
            FilterStatusList.Add(new StringData() { name = "Waiting".Translate() ?? "", value = "pending" });
            FilterStatusList.Add(new StringData() { name = "EcommerceAwaitingPayment".Translate() ?? "", value = "awaiting_payment" });
            FilterStatusList.Add(new StringData() { name = "EcommerceWaitingPaymentConfirmation".Translate() ?? "", value = "waiting_payment_confirmation" });
            FilterStatusList.Add(new StringData() { name = "Complete".Translate() ?? "", value = "completed" });
            FilterStatusList.Add(new StringData() { name = "Cancel".Translate() ?? "", value = "cancelled" });

            // These values are the only ones LoadData's branches recognise; "today" has no branch
            // and uses LoadData's default range of yesterday to today.
            FilterTypeList = new List<StringData>
            {
                new StringData(){name = "Today".Translate() ?? "", value = "today"},
                new StringData(){name = "Yesterday".Translate() ?? "", value = "yesterday"},
                new StringData(){name = "7DaysAgo".Translate() ?? "", value = "7_latest"},
                new StringData(){name = "30DaysAgo".Translate() ?? "", value = "30_latest"},
                new StringData(){name = "ThisMonth".Translate() ?? "", value = "this_month"},
                new StringData(){name = "LastMonth".Translate() ?? "", value = "last_month"},
                new StringData(){name = "Custom".Translate() ?? "", value = "customs"},
            };

            // Values are parsed with int.Parse in LoadData; OnDialogOpened picks index 1, so pages
            // start at 8 rows.
            LimitPerPageList = new List<StringData>();
            LimitPerPageList.Add(new StringData() { name = "5", value = "5" });
            LimitPerPageList.Add(new StringData() { name = "8", value = "8" });
            LimitPerPageList.Add(new StringData() { name = "10", value = "10" });
            LimitPerPageList.Add(new StringData() { name = "25", value = "25" });
            LimitPerPageList.Add(new StringData() { name = "50", value = "50" });
            LimitPerPageList.Add(new StringData() { name = "100", value = "100" });

            ClearSearchCommand = new DelegateCommand(() => {
                Term = "";
            });

            // Each paging command is paired with a CanExecute method, and their enabled state is
            // refreshed only by UpdateCanExecuteButton after a successful load.
            FirstCommand = new DelegateCommand(OnShowFirstPage, OnCanExecuteFirstPage);
            PreviousCommand = new DelegateCommand(OnShowPreviousPage, OnCanExecutePreviousPage);
            NextCommand = new DelegateCommand(OnShowNextPage, OnCanExecuteNextPage);
            LastCommand = new DelegateCommand(OnShowLastPage, OnCanExecuteLastPage);
        }

        /// <summary>
        /// Opens the calendar for the start date, passing the current end date along. On OK it
        /// stores the new start, returns to page 1 and reloads. LoadData reads StartDate and
        /// EndDate only when the custom filter type is selected, so with other types the chosen
        /// date is replaced by that type's range.
        /// </summary>
        private void OnStartDate() {
            var parameters = new DialogParameters();
            parameters.Add("CurrentDate", StartDate);
            parameters.Add("EndDate", EndDate);
            parameters.Add("Type", "start");

            _dialogService.ShowDialogSafe("CalendarView", parameters, r => {
                if (r.Result == ButtonResult.OK) {
                    try {
                        CurrentPage = 1;
                        var currentDate = r.Parameters.GetValue<DateTime>("CurrentDate");
                        StartDate = currentDate;

                        LoadData();
                    } catch (Exception exception) {
                        ShowAlertMessage(exception.Message, "DialogConfirmErrorCommonTitle".Translate());
                    }
                }
            });
        }

        /// <summary>
        /// Opens the calendar for the end date and, on OK, keeps the range ordered and at most six
        /// months long before reloading.
        /// </summary>
        private void OnEndDate() {
            var parameters = new DialogParameters();
            parameters.Add("CurrentDate", EndDate);
            parameters.Add("EndDate", EndDate);
            parameters.Add("Type", "end");

            _dialogService.ShowDialogSafe("CalendarView", parameters, r => {
                if (r.Result == ButtonResult.OK) {
                    try {
                        CurrentPage = 1;
                        var currentDate = r.Parameters.GetValue<DateTime>("CurrentDate");
                        EndDate = currentDate;

                        // A start after the new end collapses the range to the single end day.
                        if (EndDate < StartDate) {
                            StartDate = EndDate;
                        }

                        // maxDays is the real day count of the six months before EndDate, so it
                        // varies with month lengths; a longer range has its start pulled forward
                        // to exactly six months before the end.
                        var maxDays = (EndDate - EndDate.AddMonths(-6)).TotalDays;
                        var diffDays = (EndDate - StartDate).TotalDays;
                        if (diffDays > maxDays) {
                            StartDate = EndDate.AddMonths(-6);
                        }

                        LoadData();
                    } catch (Exception exception) {
                        ShowAlertMessage(exception.Message, "DialogConfirmErrorCommonTitle".Translate());
                    }
                }
            });
        }

        /// <summary>
        /// Shifts the range back by its own length and passes the dates explicitly, bypassing the
        /// filter type. With StartDate at day D-1 17:00 and EndDate at day D 16:59:59, the
        /// difference is just under a day and truncates to 0, so totalDays is 1. The new strings
        /// are then D-2 and D-1, giving the window from D-2 17:00 to D-1 16:59:59.
        /// </summary>
        private void OnPreviousDate() {
            try {
                var totalDays = (int)(EndDate - StartDate).TotalDays + 1;
                var currentDate = StartDate.AddDays(-totalDays).ToString("yyyy-MM-dd");
                var endDate = EndDate.AddDays(-totalDays).ToString("yyyy-MM-dd");
                LoadData(currentDate, endDate);
            } catch (Exception exception) {
                ShowAlertMessage(exception.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Shifts the range forward the same way. The end string is clamped to today only when the
        /// shifted end lies at least one whole day after now, because the int cast truncates toward
        /// zero; a shifted end less than a day ahead is kept as is.
        /// </summary>
        private void OnNextDate() {
            try {
                var totalDays = (int)(EndDate - StartDate).TotalDays + 1;
                var currentDate = StartDate.AddDays(totalDays).ToString("yyyy-MM-dd");
                var endDate = EndDate.AddDays(totalDays).ToString("yyyy-MM-dd");

                var currentDateTime = DateTime.Now;
                var diffDays = (int)(currentDateTime - EndDate.AddDays(totalDays)).TotalDays;
                if (diffDays < 0) {
                    endDate = DateTime.Now.ToString("yyyy-MM-dd");
                }

                LoadData(currentDate, endDate);
            } catch (Exception exception) {
                ShowAlertMessage(exception.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Builds the first and last day of the current month at midnight from the year and month
        /// together; in February of a leap year the end day is 29.
        /// </summary>
        private (DateTime, DateTime) GetStartEndDateOfThisMonth() {
            var currentYear = DateTime.Today.Year;
            var currentMonth = DateTime.Today.Month;

            var startDate = new DateTime(currentYear, currentMonth, 1);
            var endDay = DateTime.DaysInMonth(currentYear, currentMonth);
            var endDate = new DateTime(currentYear, currentMonth, endDay);

            return (startDate, endDate);
        }

        /// <summary>
        /// Does the same for the previous month; in January, AddMonths(-1) also rolls the year
        /// back, which gives December of the prior year.
        /// </summary>
        private (DateTime, DateTime) GetStartEndDateOfPastMonth() {
            var currentYear = DateTime.Today.AddMonths(-1).Year;
            var currentMonth = DateTime.Today.AddMonths(-1).Month;

            var startDate = new DateTime(currentYear, currentMonth, 1);
            var endDay = DateTime.DaysInMonth(currentYear, currentMonth);
            var endDate = new DateTime(currentYear, currentMonth, endDay);

            return (startDate, endDate);
        }

        /// <summary>
        /// First and Previous are enabled above page 1, Next while pages remain, and Last whenever
        /// the current page differs from TotalPages.
        /// </summary>
        private bool OnCanExecuteFirstPage() {
            return CurrentPage > 1;
        }

        private bool OnCanExecutePreviousPage() {
            return CurrentPage > 1;
        }

        private bool OnCanExecuteNextPage() {
            return TotalPages > CurrentPage;
        }

        private bool OnCanExecuteLastPage() {
            return CurrentPage != TotalPages;
        }

        /// <summary>
        /// Called at the end of a successful load so the buttons reflect the new CurrentPage and
        /// TotalPages.
        /// </summary>
        private void UpdateCanExecuteButton() {
            FirstCommand.RaiseCanExecuteChanged();
            PreviousCommand.RaiseCanExecuteChanged();
            NextCommand.RaiseCanExecuteChanged();
            LastCommand.RaiseCanExecuteChanged();
        }

        private void OnShowFirstPage() {
            CurrentPage = 1;
            LoadData();
        }

        private void OnShowPreviousPage() {
            CurrentPage -= 1;
            LoadData();
        }

        private void OnShowNextPage() {
            CurrentPage += 1;
            LoadData();
        }

        private void OnShowLastPage() {
            CurrentPage = TotalPages;
            LoadData();
        }

        /// <summary>
        /// Returns false when no package balance was passed to the dialog; otherwise it reads the
        /// extra package's e-commerce flag.
        /// </summary>
        private bool IsPackageEcommercePlus() {
            if (PackageBalance == null) {
                return false;
            }

            return PackageBalance.package_info.extra_package.enable_ecommerce;
        }

        /// <summary>
        /// Checks permission first (CheckPermission shows its own alert on denial), then the daily
        /// limit. For a cart with a buyer, a phone number lookup then decides the next step. A
        /// known buyer closes the dialog directly with a CreateOrder result, while an unknown buyer
        /// first goes through CheckCreateMemberView.
        /// </summary>
        private async void OnCreateOrder(ShoppingCart item) {
            try {
                if (CheckPermission(Permission?.ecommerce_edit_access ?? false)) {
                    // Only accounts without the e-commerce extra package are limited; a positive
                    // answer in the upgrade dialog opens the package page, and the order is not
                    // created either way.
                    if (TotalSales > MAX_TOTAL_SALES_PER_DAY && !IsPackageEcommercePlus()) {
                        await Helper.Utility.Instance.ShowLimitPackageDialogAsync(
                            "กรุณาอัพเกรดแพคเกจ เพื่อใช้งานความสามารถ E-Commerce",
                            "อัพเกรดแพคเกจ",
                            SHOPPING_CART_DIALOG_HOST,
                            result => {
                                if (result) {
                                    Helper.Utility.OpenUrl("https://store.example/core/package");
                                }
                            }
                        );
                        return;
                    }

                    EcommerceUser buyer = item.buyer;
                    if (buyer != null) {
                        ShowLoading();
                        var exists = await _repository.CheckMemberPhoneNumberAsync(buyer.phonenumber);
                        HideLoading();

                        if (!exists) {
#pragma warning disable CS0618
                            // On OK, the choice made in CheckCreateMemberView is passed out as the
                            // Type parameter together with the cart, closing this dialog through
                            // the guarded SafeRequestClose.
                            _dialogService.ShowDialogSafe("CheckCreateMemberView", new DialogParameters(), r => {
                                if (r.Result == ButtonResult.OK) {
                                    var type = r.Parameters.GetValue<string>("Type");

                                    var parameters = new DialogParameters();
                                    parameters.Add("Type", type);
                                    parameters.Add("ShoppingCart", item);
                                    SafeRequestClose(new DialogResult(ButtonResult.OK, parameters));
                                }
                            });
#pragma warning restore CS0618
                        } else {
                            CreateOrder(item);
                        }
                    } else {
                        // Carts without a buyer skip the phone lookup.
                        CreateOrder(item);
                    }
                }
            } catch (Exception exception) {
                // Hides the spinner in case the phone lookup threw after ShowLoading.
                HideLoading();
                ShowAlertMessage(exception.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Closes the dialog with Type "CreateOrder" and the cart, leaving the caller to create the
        /// order; this path raises RequestClose directly, without the _isClosingDialog guard.
        /// </summary>
        private void CreateOrder(ShoppingCart item) {
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters { { "Type", "CreateOrder" }, { "ShoppingCart", item } }));
        }

        /// <summary>
        /// Shows the cart preview; the empty callback ignores the preview dialog's result.
        /// </summary>
        private void OnViewShoppingCartDetail(ShoppingCart shoppingCart) {
            var parameters = new DialogParameters();
            parameters.Add("ShoppingCart", shoppingCart);

            _dialogService.ShowDialogSafe("PreviewShoppingCartDetailView", parameters, r => {
            });
        }

        /// <summary>
        /// Asks for confirmation and, only on a positive answer, sets the cart's status to
        /// "cancelled" by its order code and reloads with the range derived from the filter type.
        /// </summary>
        private void OnCancelShoppingCart(ShoppingCart shoppingCart) {
            Helper.Utility.Instance.ShowConfirmDialog(
                "ยกเลิกออเดอร์",
                "คุณต้องการยกเลิกออเดอร์หมายเลข " + shoppingCart.order_code + " ใช่หรือไม่?",
                "ยืนยัน",
                "ยกเลิก",
                SHOPPING_CART_DIALOG_HOST,
                async result => {
                    if (result) {
                        try {
                            ShowLoading();
                            var response = await _repository.UpdateStatusShoppingCartByOrderCodeAsync(shoppingCart.order_code, "cancelled");
                            LoadData();
                            HideLoading();
                        } catch (Exception exception) {
                            HideLoading();
                            ShowAlertMessage(exception.Message, "DialogConfirmErrorCommonTitle".Translate());
                        }
                    }
                },
                null,
                null
            );
        }

        private void ShowLoading() {
            isLoading = true;
        }

        private void HideLoading() {
            isLoading = false;
        }

        /// <summary>
        /// Replays the last loaded date range, so a range reached with the previous or next date
        /// commands is kept; when both stored strings are null, LoadData falls back to the filter
        /// type.
        /// </summary>
        private void OnRefresh() {
            LoadData(_lastQueryStartDate, _lastQueryEndDate);
        }

        /// <summary>
        /// Flips the property first, disables the command while saving, then writes the flag into
        /// the extra settings object and persists the settings' extraSettings field. On failure the
        /// flag is restored both in the settings object and in the property, and the error is
        /// logged and shown. The command is re-enabled in every case. With no settings available,
        /// nothing changes.
        /// </summary>
        private async void OnToggleEcommerceNewOrderSound() {
            var settings = Utility.Instance.SolveNorettings;
            if (settings == null) {
                return;
            }

            var previous = IsEcommerceNewOrderSoundEnabled;
            IsEcommerceNewOrderSoundEnabled = !previous;
            _isSavingEcommerceNewOrderSound = true;
            ToggleEcommerceNewOrderSoundCommand.RaiseCanExecuteChanged();

            try {
                var extraSettings = settings.ExtraSettingsObj;
                extraSettings.isEnableEcommerceNewOrderSound = IsEcommerceNewOrderSoundEnabled;
                settings.ExtraSettingsObj = extraSettings;

                await SQLiteHelper.Instance.UpdateField("extraSettings", settings.extraSettings);
            } catch (Exception exception) {
                var extraSettings = settings.ExtraSettingsObj;
                extraSettings.isEnableEcommerceNewOrderSound = previous;
                settings.ExtraSettingsObj = extraSettings;

                IsEcommerceNewOrderSoundEnabled = previous;
                Log.Error(exception, "Failed to save ecommerce new order sound setting");
                ShowAlertMessage(exception.Message, "DialogConfirmErrorCommonTitle".Translate());
            } finally {
                _isSavingEcommerceNewOrderSound = false;
                ToggleEcommerceNewOrderSoundCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Builds the query window and publishes the new StartDate, EndDate and CanNextDate before
        /// the requests, then fetches the page and today's sales total. Explicit start and end
        /// strings win when both are non-blank; otherwise the range comes from SelectedFilterType,
        /// with yesterday and today as the default.
        /// </summary>
        private async void LoadData(string _tmpStartDate = null, string _tmpEndDate = null) {
            // Each call claims a new id; after each await, the results and errors of an older call
            // are dropped, so a slow earlier response cannot overwrite a newer one.
            var requestId = ++_latestLoadDataRequestId;

            try {
                ShowLoading();

                var currentDateString = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
                var endDateString = DateTime.Now.ToString("yyyy-MM-dd");

                // Only a pair counts: a single non-blank argument is ignored and the filter type
                // decides the range.
                if (!string.IsNullOrWhiteSpace(_tmpStartDate) && !string.IsNullOrWhiteSpace(_tmpEndDate)) {
                    currentDateString = _tmpStartDate;
                    endDateString = _tmpEndDate;
                } else {
                    if (SelectedFilterType.value.Equals("yesterday")) {
                        currentDateString = DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd");
                        endDateString = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
                    } else if (SelectedFilterType.value.Equals("7_latest")) {
                        currentDateString = DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd");
                    } else if (SelectedFilterType.value.Equals("30_latest")) {
                        currentDateString = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd");
                    } else if (SelectedFilterType.value.Equals("this_month")) {
                        var (startDate, endDate) = GetStartEndDateOfThisMonth();
                        // The start string is the day before the first covered day, because the
                        // window opens at 17:00 of that day; for this month that is the last day
                        // of the previous month.
                        currentDateString = startDate.AddDays(-1).ToString("yyyy-MM-dd");
                        endDateString = endDate.ToString("yyyy-MM-dd");
                    } else if (SelectedFilterType.value.Equals("last_month")) {
                        var (startDate, endDate) = GetStartEndDateOfPastMonth();
                        currentDateString = startDate.AddDays(-1).ToString("yyyy-MM-dd");
                        endDateString = endDate.ToString("yyyy-MM-dd");
                    } else if (SelectedFilterType.value.Equals("customs")) {
                        // Adding 7 hours maps both a picked day at 00:00 and a stored 17:00
                        // boundary of the previous day onto the same picked day.
                        currentDateString = StartDate.AddHours(7).AddDays(-1).ToString("yyyy-MM-dd");
                        endDateString = EndDate.ToString("yyyy-MM-dd");
                    }
                }

                // Stored before any request, so Refresh repeats this range even if the requests
                // fail.
                _lastQueryStartDate = currentDateString;
                _lastQueryEndDate = endDateString;

                // The window runs from 17:00 on the start string's day to 16:59:59 on the end
                // string's day; with yesterday and today as strings it covers yesterday 17:00
                // through today 16:59:59.
                string form_date = DateTime.Parse(currentDateString).AddHours(17).AddMinutes(0).AddSeconds(0).ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                string to_date = DateTime.Parse(endDateString).AddHours(16).AddMinutes(59).AddSeconds(59).ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));

                var payload = new QueryShoppingCartPagination {
                    status = SelectedFilterStatus.value == "all" ? null : SelectedFilterStatus.value,
                    page = CurrentPage,
                    limit = int.Parse(SelectedLimitPerPage.value),
                    term = string.IsNullOrWhiteSpace(Term) ? "" : Term.Trim(),
                    start_date = form_date,
                    end_date = to_date,
                    sort_key = SORT_KEY,
                    sort_state = SORT_STATE
                };

                // Today at midnight in the same format, used as the key for the per-day sales
                // total.
                var currentDate = DateTime.Parse(DateTime.Now.ToString("yyyy-MM-dd")).AddHours(0).AddMinutes(0).AddSeconds(0).ToString("yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));

                // Parsing the window strings back stores the 17:00 and 16:59:59 times in StartDate
                // and EndDate, which OnPreviousDate, OnNextDate and the custom branch depend on.
                StartDate = DateTime.ParseExact(form_date, "yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));
                EndDate = DateTime.ParseExact(to_date, "yyyy-MM-ddTHH:mm:ss.sssZ", new CultureInfo("en-US"));

                // For the 7_latest window from D-7 17:00 to D 16:59:59, the difference is 6 days
                // 23:59:59, which truncates to 6, so totalDays is 7. CanNextDate then turns true
                // once now reaches D 17:00.
                var totalDays = (int)(EndDate - StartDate).TotalDays + 1;
                CanNextDate = (DateTime.Now - StartDate.AddDays(totalDays)).TotalDays >= 0;

                var response = await _repository.LoadShoppingCartWithPaginationAsync(payload);
                if (requestId != _latestLoadDataRequestId) {
                    return;
                }

                var totalSalesResponse = await _repository.LoadTotalSalesShoppingCardPerDayAsync(currentDate);
                if (requestId != _latestLoadDataRequestId) {
                    return;
                }

                ShoppingCarts = new ObservableCollection<ShoppingCart>(response.data);
                TotalSales = totalSalesResponse.data.total_sales;
                Total = response.total;
                // A page count of zero from the server is shown as one page, so the paging
                // commands always have a valid last page.
                TotalPages = response.total_page > 0 ? response.total_page : 1;
                UpdateCanExecuteButton();

                // Ends the setup phase begun in OnDialogOpened; from here on, setter changes
                // reload.
                isInitial = false;
                HideLoading();
            } catch (Exception ex) {
                // A failing stale request returns without touching the spinner or showing an
                // error, leaving both to the newer load.
                if (requestId != _latestLoadDataRequestId) {
                    return;
                }

                isInitial = false;
                HideLoading();
                await Task.Delay(300);
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Returns the given flag unchanged and shows a no-access alert when it is false.
        /// </summary>
        private bool CheckPermission(bool access) {
            if (!access) {
                ShowAlertMessage("คุณไม่มีสิทธิ์เข้าถึงข้อมูล", "DialogConfirmErrorCommonTitle".Translate());
            }
            return access;
        }

        private void ShowAlertMessage(string message, string title) {
            Helper.Utility.Instance.ShowAlertDialogAsync(title, message, "", SHOPPING_CART_DIALOG_HOST);
        }

        public event Action<IDialogResult> RequestClose;
        /// <summary>
        /// Set on the first SafeRequestClose and only ever assigned true, so later calls return
        /// without raising RequestClose again.
        /// </summary>
        private bool _isClosingDialog;

        private void SafeRequestClose(IDialogResult dialogResult) {
            if (_isClosingDialog) {
                return;
            }

            _isClosingDialog = true;
            // An InvalidOperationException from the close handlers is logged at information level
            // and swallowed; other exceptions propagate.
            try {
                RequestClose?.Invoke(dialogResult);
            } catch (InvalidOperationException exception) {
                Log.Information("SafeRequestClose ignored: " + exception.Message);
            }
        }

        /// <summary>
        /// Closing is never refused.
        /// </summary>
        public bool CanCloseDialog() {
            return true;
        }

        public void OnDialogClosed() {
        }

        /// <summary>
        /// Resets paging, search and filters while isInitial is set, so their setters don't each
        /// reload, and then starts a single load.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters) {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            try {
                // Screens wider than 1024 get 1250, narrower than 1000 get 700, and widths from
                // 1000 to 1024 get 1000; for example, 1366 gives 1250 and 800 gives 700.
                WidthModal = SystemParameters.PrimaryScreenWidth > 1024 ? 1250 : SystemParameters.PrimaryScreenWidth < 1000 ? 700 : 1000;

                // Staff, package balance and permission are only refreshed when the caller
                // supplies StaffList.
                if (parameters.ContainsKey("StaffList")) {
                    StaffList = parameters.GetValue<List<Staff>>("StaffList");
                    PackageBalance = parameters.GetValue<UserPackageBalancesData>("PackageBalance");
                    Permission = PermissionHelper.Instance.permission;
                }

                isInitial = true;
                IsEcommerceNewOrderSoundEnabled = Utility.Instance.SolveNorettings?.ExtraSettingsSnapshot.isEnableEcommerceNewOrderSound
                    ?? true;
                // Clearing the last range makes Refresh use the filter type until the first load
                // records a new range.
                _lastQueryStartDate = null;
                _lastQueryEndDate = null;
                CurrentPage = 1;
                Total = 0;
                TotalPages = 1;
                Term = "";

                // Defaults are all statuses, today, and 8 rows per page.
                SelectedFilterStatus = FilterStatusList[0];
                SelectedFilterType = FilterTypeList[0];
                SelectedLimitPerPage = LimitPerPageList[1];

                LoadData();
            } catch (Exception ex) {
                // Clears isInitial on failure so that later filter changes still reload.
                isInitial = false;
                HideLoading();
                await Task.Delay(300);
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }
    }
}
