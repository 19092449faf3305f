/*
 * Drives the refund dialog for a bill. It turns the transaction into a plan of paid channels and
 * refund rows, and lets the clerk add, edit and remove rows until the totals balance. It then runs
 * a chain: each unrefunded Beam QR row is refunded first, then each ticked terminal row is voided,
 * and the bill is cancelled last through a callback supplied by the opener. Every row change goes
 * through Recalculate, which sets the remaining amount and the flags that gate confirming and
 * adding channels. Once any payment has been refunded or voided, IsVoided locks the form, and the
 * dialog asks before it closes.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Services.Dialogs;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Reuses the cancel-bill base for the transaction, note, EDC void flow and dialog host. It
    /// adds multi-channel refund rows and the ordered refund, void and cancel chain.
    /// </summary>
    public class RefundBillDialogViewModel : CancelBillDialogViewModel
    {
        private readonly IShopsRepository _repository;
        private readonly IDialogService _dialogService;
        private readonly RealmManager _realmManager;
        /// <summary>
        /// One refunder per Beam charge, keyed by the trimmed reference number. Retrying the same
        /// row after a pending or busy result reuses the same instance.
        /// </summary>
        private readonly Dictionary<string, BeamQrRefunder> _beamQrRefunders = new Dictionary<string, BeamQrRefunder>();
        /// <summary>
        /// Cancelled when the dialog closes. Its token is passed to every Beam QR refund call, and
        /// the chain checks it after each call returns.
        /// </summary>
        private readonly CancellationTokenSource _closed = new CancellationTokenSource();

        private RefundChannelPlan _plan;
        /// <summary>
        /// The row currently sent to the terminal for voiding. OnEDCVoidApproved marks only this
        /// row as voided.
        /// </summary>
        private RefundChannelRow _voidingRow;
        /// <summary>
        /// Callback from the dialog parameters that performs the actual bill cancellation. It is
        /// awaited only after every refund and void has finished.
        /// </summary>
        private Func<CancelBillRequest, Task> _submitCancelAsync;
        private Shop _shop;
        private string _notifyToken;
        private bool _isNotifyWhenCancel;
        private string _currentStaffId;
        /// <summary>
        /// Set while SetSelectedStaffQuietly assigns SelectedStaff, so that a programmatic change
        /// skips the clock-schedule check.
        /// </summary>
        private bool _isStaffUpdating;
        /// <summary>
        /// The last staff member that passed the check or was confirmed. Whenever a lookup fails or
        /// is declined, the picker is reset to this value.
        /// </summary>
        private Staff _acceptedStaff;
        /// <summary>
        /// Set once the bill is cancelled or the clerk confirms closing. It lifts both
        /// IsCloseBlocked and NeedConfirmCloseAfterVoid.
        /// </summary>
        private bool _isFinished;
        /// <summary>
        /// Records that a Beam QR refund has succeeded. This chooses the Beam wording for the close
        /// prompt and for a failed-cancel error.
        /// </summary>
        private bool _hasBeamQrRefund;
        private bool _isSummaryOpen;
        private bool _isNoteError;
        private List<Staff> _staffList;
        private Staff _selectedStaff;
        private bool _canEditStaff;
        private bool _isStaffError;
        private bool _isCheckingStaff;
        private bool _canSetNotReturnProduct;
        private bool _notReturnProduct;
        private bool _isSubmitting;
        private bool _isVoided;
        private string _errorMessage;
        private decimal _remaining;
        private bool _isComplete;
        private bool _isUnderRefund;
        private bool _isOverRefund;
        private string _statusAmountText;

        public ObservableCollection<RefundChannelRow> Rows { get; } = new ObservableCollection<RefundChannelRow>();
        public ObservableCollection<RefundPaidChannel> PaidChannels { get; } = new ObservableCollection<RefundPaidChannel>();
        public ObservableCollection<string> RestrictionTexts { get; } = new ObservableCollection<string>();

        #region Presentation

        public bool HasRestrictions => RestrictionTexts.Count > 0;
        public bool HasNoRows => Rows.Count == 0;
        /// <summary>
        /// These plan-derived getters have no backing field, so LoadPlan raises their change
        /// notifications by hand after the plan is built.
        /// </summary>
        public bool HasKbank => _plan != null && _plan.HasKbank;
        public bool HasBeam => _plan != null && _plan.HasBeam;
        public bool HasBeamBolt => _plan != null && _plan.HasBeamBolt;
        public bool HasChange => _plan != null && _plan.Change > 0;
        public string ChangeText => Money(_plan != null ? _plan.Change : 0);
        public string PaidTotalText => Money(_plan != null ? (double)_plan.NetAmount : 0);
        /// <summary>
        /// The translated format takes the number of paid channels as its only argument.
        /// </summary>
        public string PaidCountText => string.Format("RefundChannelCount".Translate(), PaidChannels.Count);

        public bool IsSummaryOpen
        {
            get => _isSummaryOpen;
            set => SetProperty(ref _isSummaryOpen, value);
        }

        public bool IsNoteError
        {
            get => _isNoteError;
            set => SetProperty(ref _isNoteError, value);
        }

        public List<Staff> StaffList
        {
            get => _staffList;
            set => SetProperty(ref _staffList, value);
        }

        public Staff SelectedStaff
        {
            get => _selectedStaff;
            set
            {
                // Runs the check only on a real change made by the user to a non-null staff
                // member. Quiet assignments and clearing the selection skip it.
                if (!SetProperty(ref _selectedStaff, value) || _isStaffUpdating || value == null) return;
                IsStaffError = false;
                CheckSelectedStaff(value);
            }
        }

        public bool CanEditStaff
        {
            get => _canEditStaff;
            set => SetProperty(ref _canEditStaff, value);
        }

        public bool IsStaffError
        {
            get => _isStaffError;
            set => SetProperty(ref _isStaffError, value);
        }

        public bool IsCheckingStaff
        {
            get => _isCheckingStaff;
            set => SetProperty(ref _isCheckingStaff, value);
        }

        public bool CanSetNotReturnProduct
        {
            get => _canSetNotReturnProduct;
            set => SetProperty(ref _canSetNotReturnProduct, value);
        }

        public bool NotReturnProduct
        {
            get => _notReturnProduct;
            set => SetProperty(ref _notReturnProduct, value);
        }

        public bool IsSubmitting
        {
            get => _isSubmitting;
            set => SetProperty(ref _isSubmitting, value);
        }

        public bool IsVoided
        {
            get => _isVoided;
            set
            {
                // IsFormEditable, ConfirmButtonText and CanAddChannel are computed from IsVoided,
                // so they are notified together. After a void, the confirm button reads as a retry
                // and adding channels stops.
                if (!SetProperty(ref _isVoided, value)) return;
                RaisePropertyChanged(nameof(IsFormEditable));
                RaisePropertyChanged(nameof(ConfirmButtonText));
                RaisePropertyChanged(nameof(CanAddChannel));
            }
        }

        public bool IsFormEditable => !IsVoided;
        public string ConfirmButtonText => (IsVoided ? "RefundRetry" : "RefundConfirm").Translate();

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                if (SetProperty(ref _errorMessage, value)) RaisePropertyChanged(nameof(HasError));
            }
        }

        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
        public decimal Remaining { get => _remaining; set => SetProperty(ref _remaining, value); }
        public bool IsComplete { get => _isComplete; set => SetProperty(ref _isComplete, value); }
        public bool IsUnderRefund { get => _isUnderRefund; set => SetProperty(ref _isUnderRefund, value); }
        public bool IsOverRefund { get => _isOverRefund; set => SetProperty(ref _isOverRefund, value); }
        public string StatusAmountText { get => _statusAmountText; set => SetProperty(ref _statusAmountText, value); }
        /// <summary>
        /// Adding is allowed while money remains, or when there are no rows at all, which covers a
        /// zero-amount bill. It also needs at least one channel not yet used. An over-refund gives
        /// a negative Remaining and so blocks adding.
        /// </summary>
        public bool CanAddChannel => !IsVoided && (Remaining > 0 || Rows.Count == 0) && HasAvailableChannel();

        #endregion

        #region Commands

        private DelegateCommand _confirmRefundCommand;
        private DelegateCommand _addChannelCommand;
        private DelegateCommand<RefundChannelRow> _editRowCommand;
        private DelegateCommand<RefundChannelRow> _removeRowCommand;
        private DelegateCommand _toggleSummaryCommand;

        /// <summary>
        /// Created lazily. ObservesProperty re-evaluates CanConfirmRefund whenever any of the four
        /// properties it reads changes.
        /// </summary>
        public DelegateCommand ConfirmRefundCommand => _confirmRefundCommand ?? (_confirmRefundCommand = new DelegateCommand(OnConfirmRefund, CanConfirmRefund).ObservesProperty(() => IsComplete).ObservesProperty(() => IsSubmitting).ObservesProperty(() => IsCheckingStaff).ObservesProperty(() => isLoading));
        public DelegateCommand AddChannelCommand => _addChannelCommand ?? (_addChannelCommand = new DelegateCommand(OnAddChannel));
        public DelegateCommand<RefundChannelRow> EditRowCommand => _editRowCommand ?? (_editRowCommand = new DelegateCommand<RefundChannelRow>(OnEditRow));
        public DelegateCommand<RefundChannelRow> RemoveRowCommand => _removeRowCommand ?? (_removeRowCommand = new DelegateCommand<RefundChannelRow>(OnRemoveRow));
        /// <summary>
        /// Flips the collapsible summary panel open or closed. It does not touch any refund state.
        /// </summary>
        public DelegateCommand ToggleSummaryCommand => _toggleSummaryCommand ?? (_toggleSummaryCommand = new DelegateCommand(() => IsSummaryOpen = !IsSummaryOpen));

        public override void OnDialogClosed()
        {
            // Closing (X) stops any in-flight BeamQR refund polling for good.
            try
            {
                _closed.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            base.OnDialogClosed();
        }

        /// <summary>
        /// The window cannot be closed while a submit or refund call is running, unless the bill
        /// has already been cancelled.
        /// </summary>
        public bool IsCloseBlocked => IsSubmitting && !_isFinished;
        /// <summary>
        /// Once a payment is voided or refunded but the bill is not yet cancelled, closing must go
        /// through ShowConfirmCloseAfterVoid.
        /// </summary>
        public bool NeedConfirmCloseAfterVoid => IsVoided && !_isFinished;

        #endregion

        #region Dialog lifecycle

        public RefundBillDialogViewModel(IEventAggregator ea, IShopsRepository repository, IDialogService dialogService)
            : base(ea, repository)
        {
            _repository = repository;
            _dialogService = dialogService;
            // The Realm store is read directly for bank accounts, online payments and the
            // logged-in staff member.
            _realmManager = new RealmManager();

            // Clears the note error as soon as the note has visible text. The error is raised
            // again only on the next confirm attempt.
            PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Note) && !string.IsNullOrWhiteSpace(Note))
                {
                    IsNoteError = false;
                }
            };
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            // Only Title and Transaction are forwarded to the base. The remaining parameters are
            // read here and are never seen by the base.
            DialogParameters childParameters = new DialogParameters();
            childParameters.Add("Title", parameters.GetValue<string>("Title"));
            childParameters.Add("Transaction", parameters.GetValue<TransactionHistory>("Transaction"));
            base.OnDialogOpened(childParameters);

            _submitCancelAsync = parameters.GetValue<Func<CancelBillRequest, Task>>("SubmitCancel");
            // A missing shop setting becomes an empty Shop, so later reads of sales_system and
            // payment names do not hit null.
            _shop = parameters.GetValue<Shop>("ShopSetting") ?? new Shop();
            _notifyToken = parameters.GetValue<string>("LineNotifyToken");
            _isNotifyWhenCancel = parameters.GetValue<bool>("isNotifyLineWhenCancel");

            // LoadPlan relies on TransactionInput, which the base has just set, so it must run
            // after base.OnDialogOpened.
            LoadPlan();
            LoadStaffPicker();
        }

        private void LoadPlan()
        {
            TransactionHistory transaction = TransactionInput;
            // Decimal places come from the transaction currency, then the shop currency, then 0.
            // For example, a bill with no currency in a two-decimal shop uses 2.
            int decimals = transaction.currency?.decimal_places
                           ?? Utility.Instance.ShopCurrency?.decimal_places
                           ?? 0;

            // The builder receives GetChannelTitle so that row titles use this dialog's naming,
            // with a fixed title for Beam QR checkout.
            _plan = RefundChannelBuilder.Build(transaction, decimals, DateTime.Now, GetChannelTitle);

            PaidChannels.Clear();
            foreach (RefundPaidChannel item in _plan.PaidChannels)
            {
                item.PriceText = Money(item.Price);
                PaidChannels.Add(item);
            }

            RestrictionTexts.Clear();
            foreach (RefundRestriction restriction in _plan.Restrictions)
            {
                // Each restriction becomes one line: its title, then its translated message keys
                // joined by spaces.
                IEnumerable<string> messageTexts = restriction.Messages.Select(key => key.Translate());
                RestrictionTexts.Add(restriction.Title + ": " + string.Join(" ", messageTexts));
            }

            Rows.Clear();
            foreach (RefundChannelRow row in _plan.Rows)
            {
                AddRowDetails(row);
                // Rows that can be voided on the terminal get a watcher on the untick action
                // before they are shown.
                WatchVoidOnTerminal(row);
                Rows.Add(row);
            }

            RaisePropertyChanged(nameof(HasKbank));
            RaisePropertyChanged(nameof(HasBeam));
            RaisePropertyChanged(nameof(HasBeamBolt));
            RaisePropertyChanged(nameof(HasChange));
            RaisePropertyChanged(nameof(ChangeText));
            RaisePropertyChanged(nameof(PaidTotalText));
            RaisePropertyChanged(nameof(PaidCountText));
            RaisePropertyChanged(nameof(HasRestrictions));
            // Runs after the rows are loaded, so Remaining and IsComplete describe the initial
            // plan.
            Recalculate();
        }

        /// <summary>
        /// Adds a detail entry only for the trace number, approval code and reference number that
        /// are present. A segment without any of them shows no details.
        /// </summary>
        private static void AddRowDetails(RefundChannelRow row)
        {
            SegmentDetail segment = row.Segment;
            if (!string.IsNullOrEmpty(segment.trace_number)) row.Details.Add(new RefundRowDetail { Label = "Trace No.", Value = segment.trace_number });
            if (!string.IsNullOrEmpty(segment.approval_code)) row.Details.Add(new RefundRowDetail { Label = "Approval Code", Value = segment.approval_code });
            if (!string.IsNullOrEmpty(segment.reference_number)) row.Details.Add(new RefundRowDetail { Label = "RefundReferenceNumber".Translate(), Value = segment.reference_number });
        }

        /// <summary>
        /// QR checkout payments use the translated Beam title. Every other type takes its name from
        /// the shop's payment settings.
        /// </summary>
        private string GetChannelTitle(SegmentDetail segment)
        {
            if (segment.pay_type == (int)PaymentType.QRCheckOut) return "PayQRBeam".Translate();
            return Utility.Instance.GetPaymentTypeName(segment, _shop, false);
        }

        private string Money(double value)
        {
            // Uses the plan's decimal places, or 0 if it is called before a plan exists.
            return Utility.Instance.DisplayExactCurrency(value, _plan != null ? _plan.Decimals : 0);
        }

        /// <summary>
        /// Requires _plan to be loaded. It formats prices, flags invalid rows and derives the
        /// status fields from the builder's totals.
        /// </summary>
        private void Recalculate()
        {
            RefundTotals totals = RefundChannelBuilder.CalculateTotals(Rows, _plan.NetAmount, _plan.Decimals);
            foreach (RefundChannelRow row in Rows)
            {
                row.PriceText = Money(row.Price);
                // A row at zero or below is invalid only when the bill has a net amount. On a
                // zero-amount bill, zero-priced rows are allowed.
                row.IsPriceInvalid = _plan.NetAmount != 0 && row.Price <= 0;
            }

            Remaining = totals.Remaining;
            IsComplete = totals.IsComplete;
            // The sign of Remaining picks the state. For example, a Remaining of -20 sets
            // IsOverRefund and shows 20, while a Remaining of 0 shows the total instead.
            IsUnderRefund = totals.Remaining > 0;
            IsOverRefund = totals.Remaining < 0;
            StatusAmountText = Money((double)(totals.Remaining != 0 ? Math.Abs(totals.Remaining) : totals.Total));
            // Both properties are computed getters, so they must be re-raised after every change
            // to the rows.
            RaisePropertyChanged(nameof(CanAddChannel));
            RaisePropertyChanged(nameof(HasNoRows));
        }

        #endregion

        #region Add / Edit / Remove channels

        /// <summary>
        /// Only one cash row may exist. Its presence removes cash from the add-channel options.
        /// </summary>
        private bool HasCashRow()
        {
            return Rows.Any(r => r.PayType == (int)PaymentType.Cash);
        }

        // Bank accounts available for a channel type; `[]` when one is already refunding from
        // that kind, meaning a second account of it could not be told apart.
        private List<BankAccount> GetAvailableBanks(PaymentType channel)
        {
            // Any row of this type already present empties the list, so each bank-based type
            // appears at most once.
            if (Rows.Any(r => r.PayType == (int)channel)) return new List<BankAccount>();

            List<BankAccount> accounts = _realmManager.GetBankAccountAll();
            if (channel == PaymentType.QRCode)
            {
                // PromptPay QR refunds need an account with a PromptPay number, so accounts
                // without one are dropped.
                return accounts.Where(a => !string.IsNullOrEmpty(a.prompt_pay_number)).ToList();
            }
            return accounts;
        }

        private List<OnlinePayment> GetAvailableOnlinePayments()
        {
            // Online payments are filtered by id instead of by type, so several different online
            // providers can each have one row.
            List<string> usedIds = Rows.Where(r => r.PayType == (int)PaymentType.Online)
                                       .Select(r => r.Segment.online_pay_id)
                                       .ToList();
            return _realmManager.GetOnlinePaymentAll().Where(o => !usedIds.Contains(o._id)).ToList();
        }

        /// <summary>
        /// True while cash is still unused or any bank or online option is left. It is queried from
        /// Realm on each evaluation of CanAddChannel.
        /// </summary>
        private bool HasAvailableChannel()
        {
            return !HasCashRow()
                   || GetAvailableBanks(PaymentType.Transfer).Count > 0
                   || GetAvailableBanks(PaymentType.QRCode).Count > 0
                   || GetAvailableOnlinePayments().Count > 0;
        }

        private void OnAddChannel()
        {
            List<SegmentDetail> paidSegments = RefundChannelBuilder.GetPaidSegments(TransactionInput);

            DialogParameters param = new DialogParameters();
            param.Add("IsCashAvailable", !HasCashRow());
            param.Add("BankAccounts", GetAvailableBanks(PaymentType.Transfer));
            param.Add("PromptPayAccounts", GetAvailableBanks(PaymentType.QRCode));
            param.Add("OnlinePayments", GetAvailableOnlinePayments());
            // An over-refund is clamped to 0 here, so the add dialog never receives a negative
            // remaining amount.
            param.Add("Remaining", (double)Math.Max(Remaining, 0));
            param.Add("Decimals", _plan.Decimals);
            // Zero amounts are allowed only when the bill itself nets to zero, which matches the
            // invalid-price rule in Recalculate.
            param.Add("IsZeroAllowed", _plan.NetAmount == 0);
            param.Add("ShopSetting", _shop);
            // Preselect the bank that received the sale, so the clerk does not launch a refund
            // at the wrong account and has to come back to fix it.
            param.Add("PreferredBankId", paidSegments.Select(s => s.bank_id).FirstOrDefault(id => !string.IsNullOrEmpty(id)));
            // Like the bank preference, this picks the first paid segment that has a non-empty
            // online payment id, or null when there is none.
            param.Add("PreferredOnlineId", paidSegments.Select(s => s.online_pay_id).FirstOrDefault(id => !string.IsNullOrEmpty(id)));

            _dialogService.ShowDialogSafe(nameof(RefundAddChannelDialogView), param, r =>
            {
                if (r.Result != ButtonResult.OK) return;
                SegmentDetail segment = r.Parameters.GetValue<SegmentDetail>("Segment");
                double price = r.Parameters.GetValue<double>("Price");

                string title = GetChannelTitle(segment);
                // Bank-based rows get the account number in their title, so two different channels
                // stay distinguishable.
                if (segment.bank_detail != null) title += $" ({segment.bank_detail.account_number})";

                // New rows are added without the terminal-void watcher, so that watcher covers
                // only rows that came from the plan.
                Rows.Add(new RefundChannelRow
                {
                    PayType = segment.pay_type,
                    Title = title,
                    Price = price,
                    Segment = segment,
                });
                Recalculate();
            });
        }

        private void OnEditRow(RefundChannelRow row)
        {
            // Locked rows, such as those taken from the original payment, cannot be edited or
            // removed.
            if (row == null || !row.CanEdit) return;

            DialogParameters param = new DialogParameters();
            param.Add("Title", row.Title);
            // The invariant culture keeps the decimal point a period whatever the machine's locale
            // is.
            param.Add("ValueNumpad", row.Price.ToString(System.Globalization.CultureInfo.InvariantCulture));
            param.Add("NumpadType", NumpadType.Price);

            _dialogService.ShowDialogSafe("NumpadView", param, r =>
            {
                if (r.Result != ButtonResult.OK) return;
                double value = r.Parameters.GetValue<double>("ValueNumpad");
                // The entered value is rounded to the plan's decimal places before it is stored.
                row.Price = RefundChannelBuilder.RoundPrice(value, _plan.Decimals);
                Recalculate();
            });
        }

        private void OnRemoveRow(RefundChannelRow row)
        {
            if (row == null || !row.CanEdit) return;
            Rows.Remove(row);
            Recalculate();
        }

        #endregion

        #region Staff picker

        // Only staff allowed to edit the cancelling staff get the picker. Without it the current
        // user is recorded, with nothing overridden.
        private async void LoadStaffPicker()
        {
            PermissionData permission = PermissionHelper.Instance.permission;
            // Both flags come from the current permission set. With no permission data, both
            // options stay hidden.
            CanSetNotReturnProduct = permission != null && permission.cancel_bill_not_return_product_access;
            CanEditStaff = permission != null && permission.document_cancel_staff_edit_access;
            if (!CanEditStaff) return;

            try
            {
                Staff current = _realmManager.GetStaff();
                _currentStaffId = current?._id;

                StaffList = await _repository.LoadStaffListAsync(true);
                // The preselected staff member is the logged-in one. If that person is not in the
                // loaded list, the selection stays null and confirm reports a staff error.
                _acceptedStaff = StaffList.FirstOrDefault(s => s._id == _currentStaffId);
                SetSelectedStaffQuietly(_acceptedStaff);
            }
            catch (Exception error)
            {
                Log.Error(error, error.Message);
                ShowAlert(error.Message);
            }
        }

        /// <summary>
        /// Wraps the assignment in _isStaffUpdating, so restoring or preselecting a staff member
        /// does not start another check.
        /// </summary>
        private void SetSelectedStaffQuietly(Staff staff)
        {
            _isStaffUpdating = true;
            SelectedStaff = staff;
            _isStaffUpdating = false;
        }

        // Picking another staff member means changing who serves the customer, which only
        // matters under a sales system that tracks clock-in/out.
        private async void CheckSelectedStaff(Staff staff)
        {
            // The current user, or a shop without a sales system, is accepted at once with no
            // lookup.
            if (staff._id == _currentStaffId || _shop == null || !_shop.sales_system)
            {
                _acceptedStaff = staff;
                return;
            }

            // While this is set, ConfirmRefundCommand stays disabled through its observed
            // properties.
            IsCheckingStaff = true;
            try
            {
                InfoResponseList<ClockSchedule> response = await _repository.LoadRoundClockScheduleAsync(new ClockSchedule
                {
                    staff_id = staff._id,
                });
                // A failed HTTP result puts the previous accepted staff member back before the
                // alert is shown.
                if (response.success != Client.HttpSuccess)
                {
                    SetSelectedStaffQuietly(_acceptedStaff);
                    ShowAlert(response.message);
                    return;
                }

                // A staff member counts as clocked on only when exactly one schedule comes back
                // and its status is "on". No records, several records, or any other status all
                // lead to the confirm prompt.
                if (response.data != null && response.data.Count == 1 && "on".Equals(response.data[0].status))
                {
                    _acceptedStaff = staff;
                    return;
                }

                // Not clocked on, so ask before actually switching.
                string message = string.Format("RefundConfirmStaffMessage".Translate(), staff.firstname + " " + staff.lastname);
                Utility.Instance.ShowConfirmDialog(
                    "RefundConfirmStaffTitle".Translate(),
                    message,
                    "Confirm".Translate(),
                    "Cancel".Translate(),
                    CANCEL_BILL_DIALOG_HOST,
                    isConfirmed =>
                    {
                        if (isConfirmed) _acceptedStaff = staff;
                        // Runs on both answers. After a decline it puts back the previously
                        // accepted staff member, and after a confirm it re-selects the newly
                        // accepted one.
                        SetSelectedStaffQuietly(_acceptedStaff);
                    });
            }
            catch (Exception error)
            {
                Log.Error(error, error.Message);
                SetSelectedStaffQuietly(_acceptedStaff);
                ShowAlert(error.Message);
            }
            finally
            {
                IsCheckingStaff = false;
            }
        }

        #endregion

        #region Confirm and cancel the bill

        // Unticking "Void on Terminal" has to be a conscious confirmation — once it is gone the
        // card payment is refunded by hand in the EDC, with nothing to keep the bill in sync.
        private void WatchVoidOnTerminal(RefundChannelRow row)
        {
            // Rows that cannot be voided on the terminal have no checkbox to watch.
            if (!row.CanVoidOnTerminal) return;

            // Captured per row. It marks the restore made after a declined prompt, so the handler
            // ignores that change.
            bool isReverting = false;
            row.PropertyChanged += (sender, e) =>
            {
                // Reacts only when VoidOnTerminal changes to false.
                if (e.PropertyName != nameof(RefundChannelRow.VoidOnTerminal) || row.VoidOnTerminal || isReverting) return;
                Utility.Instance.ShowConfirmDialog(
                    "RefundVoidOnTerminalWarnTitle".Translate(),
                    "RefundVoidOnTerminalWarnMessage".Translate(),
                    "Confirm".Translate(),
                    "Cancel".Translate(),
                    CANCEL_BILL_DIALOG_HOST,
                    isConfirmed =>
                    {
                        // Confirming leaves the box unticked. Cancelling ticks it again.
                        if (isConfirmed) return;
                        isReverting = true;
                        row.VoidOnTerminal = true;
                        isReverting = false;
                    });
            };
        }

        private bool CanConfirmRefund()
        {
            // Confirm needs balanced totals and no submit, staff check or base loading in
            // progress.
            return IsComplete && !IsSubmitting && !IsCheckingStaff && !isLoading;
        }

        // These checks stop the chain before any refund or void starts when a payment can no
        // longer be voided.
        private async void OnConfirmRefund()
        {
            // The previous error is cleared, and the note and staff errors are recomputed on every
            // attempt before anything else runs.
            ErrorMessage = "";
            IsNoteError = string.IsNullOrWhiteSpace(Note);
            // A staff member is required only when the picker is shown.
            IsStaffError = CanEditStaff && SelectedStaff == null;
            if (IsNoteError || IsStaffError) return;

            DateTime now = DateTime.Now;
            // A locked card row that is not yet voided blocks the chain once its void window has
            // passed by the time checked here.
            bool hasSettledKbank = Rows.Any(r => r.PayType == (int)PaymentType.CreditCard
                                                 && r.IsLocked
                                                 && !r.IsVoided
                                                 && !RefundChannelBuilder.CheckKbank(r.Segment, now).IsVoidAllowed);
            if (hasSettledKbank)
            {
                ShowAlert("RefundConditionKbankSettled".Translate());
                return;
            }
            // Beam QR rows already refunded are skipped, so a retry is not blocked by a row that
            // is done.
            bool hasSettledBeam = Rows.Any(r => r.IsBeamQrRefund
                                                && !r.IsBeamQrRefunded
                                                && RefundChannelBuilder.IsBeamSettled(r.Segment, now));
            if (hasSettledBeam)
            {
                ShowAlert("RefundConditionBeamSettled".Translate());
                return;
            }
            // Only ticked, unvoided terminal rows that are Beam Bolt payments are checked against
            // Beam settlement.
            bool hasSettledBeamBolt = Rows.Any(r => r.CanVoidOnTerminal
                                                    && r.VoidOnTerminal
                                                    && !r.IsVoided
                                                    && RefundChannelBuilder.IsBeamBolt(r.Segment)
                                                    && RefundChannelBuilder.IsBeamSettled(r.Segment, now));
            if (hasSettledBeamBolt)
            {
                ShowAlert("RefundConditionBeamBoltSettled".Translate());
                return;
            }

            await ProceedWithRefundAsync();
        }

        // QR Beam refunds and EDC voids run before the cancel, so the chain pauses at each
        // payment that still needs one and cancels once they are all done.
        private async Task ProceedWithRefundAsync()
        {
            RefundChannelRow beamQrRow = Rows.FirstOrDefault(r => r.IsBeamQrRefund && !r.IsBeamQrRefunded);
            if (beamQrRow != null)
            {
                await StartBeamQrRefundAsync(beamQrRow);
                return;
            }

            RefundChannelRow voidRow = Rows.FirstOrDefault(r => r.CanVoidOnTerminal && r.VoidOnTerminal && !r.IsVoided);
            if (voidRow != null)
            {
                StartVoid(voidRow);
                return;
            }

            await SubmitCancelAsync();
        }
        // A QR-to-Beam channel must be refunded at the Beam API before the bill is cancelled.
        // "pending" (outcome unknown) and "busy" (a retry is already running) keep the bill
        // open with a manual notice.
        private async Task StartBeamQrRefundAsync(RefundChannelRow row)
        {
            // Guards against a second refund starting while one is still in flight.
            if (IsSubmitting) return;

            // A null reference number becomes an empty key, so the dictionary lookup cannot throw.
            string chargeId = (row.Segment.reference_number ?? "").Trim();
            if (!_beamQrRefunders.TryGetValue(chargeId, out BeamQrRefunder refunder))
            {
                refunder = new BeamQrRefunder(_repository);
                _beamQrRefunders[chargeId] = refunder;
            }

            IsSubmitting = true;
            ErrorMessage = "";
            BeamQrRefundResult result;
            try
            {
                Log.Information("QR Beam REFUND => charge: " + chargeId);
                // The refund reason is the trimmed note, or "Refund" when the note is blank.
                result = await refunder.RefundAsync(chargeId, string.IsNullOrWhiteSpace(Note) ? "Refund" : Note.Trim(), _closed.Token);
            }
            catch (Exception error)
            {
                Log.Error(error, error.Message);
                // Any exception is treated as an unknown outcome instead of a failure, because the
                // refund may already have gone through.
                result = new BeamQrRefundResult(BeamQrRefundOutcome.Pending, null);
            }
            finally
            {
                IsSubmitting = false;
            }

            // The dialog was closed while the request was still in flight: stop the chain for
            // good rather than telling the clerk to "press cancel" in a dialog that is gone.
            if (_closed.IsCancellationRequested)
            {
                Log.Information($"QR Beam REFUND stopped, dialog closed => charge: {chargeId}, outcome: {result.Outcome}");
                return;
            }

            switch (result.Outcome)
            {
                case BeamQrRefundOutcome.Succeeded:
                    Log.Information("QR Beam REFUND succeeded => charge: " + chargeId);
                    row.IsBeamQrRefunded = true;
                    _hasBeamQrRefund = true;
                    // From here on the form is locked and the confirm button retries. The rows are
                    // frozen because money has already left.
                    IsVoided = true;
                    foreach (RefundChannelRow item in Rows) item.IsFrozen = true;
                    // Continue the chain: the next Beam QR row, then any terminal void, then cancel.
                    await ProceedWithRefundAsync();
                    break;
                case BeamQrRefundOutcome.Busy:
                    ShowAlert("BeamRefundPending".Translate());
                    break;
                case BeamQrRefundOutcome.Pending:
                    Log.Information("QR Beam REFUND outcome unknown => charge: " + chargeId);
                    ShowAlert("BeamRefundPending".Translate());
                    break;
                case BeamQrRefundOutcome.Failed:
                    Log.Information("QR Beam REFUND failed => charge: " + chargeId + ", code: " + result.Code);
                    ShowAlert(string.Format("BeamRefundFailed".Translate(), string.IsNullOrWhiteSpace(result.Code) ? "-" : result.Code));
                    break;
            }
        }

        /// <summary>
        /// Hands a single row to the base EDC void flow. The approval comes back through
        /// OnEDCVoidApproved.
        /// </summary>
        private void StartVoid(RefundChannelRow row)
        {
            // Beam payments are voided without the local EDC link. Any other payment needs the
            // terminal to be connected.
            if (!row.Segment.IsBeamPayment() && !isEDCConnected)
            {
                ShowAlert("EDCCheckConnection".Translate());
                return;
            }

            needSegmentPaymentDetail = true;
            InputSegmentDetailType = row.Segment;
            _voidingRow = row;
            // The void uses the row's original paid amount, not the refund price the clerk edited.
            VoidAmount = row.SourcePrice;
            OnConfirmCancelBillForEDC();
        }

        /// <summary>
        /// Overrides the base so this dialog shows no Beam QR manual-refund notice.
        /// </summary>
        protected override bool ShowsBeamQrManualRefundNotice => false;

        protected override async void OnEDCVoidApproved(DialogParameters parameters)
        {
            Log.Information("Refund void approved => cancelling the bill");
            IsVoided = true;
            // Mark the void as done so the chain moves on to the next void or the cancel.
            foreach (RefundChannelRow row in Rows)
            {
                row.IsFrozen = true;
                // Only the row just voided on the terminal is marked voided. Other rows keep
                // their state, and rows whose box was unticked are not retried.
                if (row == _voidingRow) row.IsVoided = true;
            }
            // Re-enters the chain, which picks the next terminal void or, if none is left, cancels
            // the bill.
            await ProceedWithRefundAsync();
        }

        private async Task SubmitCancelAsync()
        {
            // The guard stops a double submit. It also stops the cancel while a Beam refund call
            // still holds IsSubmitting.
            if (IsSubmitting) return;
            IsSubmitting = true;
            ErrorMessage = "";
            try
            {
                // A staff id is sent only when the picker is allowed and a different person was
                // chosen; otherwise the current user is recorded.
                bool hasCheckedStaff = CanEditStaff && SelectedStaff != null && SelectedStaff._id != _currentStaffId;
                CancelBillRequest request = RefundChannelBuilder.BuildRequest(
                    Rows,
                    Note,
                    hasCheckedStaff ? SelectedStaff._id : null,
                    CanSetNotReturnProduct && NotReturnProduct,
                    DateTime.Now);

                await _submitCancelAsync(request);
                // Set before the notify call and the close, so nothing blocks or asks on the way
                // out.
                _isFinished = true;
                SendCancelNotify();
                SafeRequestClose(new DialogResult(ButtonResult.OK));
            }
            catch (Exception error)
            {
                Log.Error(error, error.Message);
                string prefix = _hasBeamQrRefund ? "BeamQrRefundedButCancelFailed" : "RefundVoidedButCancelFailed";
                // Once a payment has been voided or refunded, the error says so, with Beam or
                // terminal wording, because the money is already gone while the bill is still
                // open.
                ErrorMessage = IsVoided ? prefix.Translate() + " " + error.Message : error.Message;
            }
            finally
            {
                IsSubmitting = false;
            }
        }

        /// <summary>
        /// Sends the cancel notification only when it is enabled, a token exists and shop settings
        /// are loaded. Failures are only logged, so they never undo the cancel.
        /// </summary>
        private void SendCancelNotify()
        {
            if (!_isNotifyWhenCancel || string.IsNullOrWhiteSpace(_notifyToken) || ShopSetting == null) return;
            try
            {
                string code = TransactionInput.reference_tax_invoice_abbreviate?.code;
                string amount = Money((double)_plan.NetAmount);
                // The message combines the bill's abbreviated tax invoice code, the net amount
                // formatted with the plan's decimals, and the note.
                Utility.Instance.SendNotify(ShopSetting.notification_name, "มีการยกเลิกการขาย #" + code + " คืนเงิน " + amount + " หมายเหตุ " + Note, _notifyToken, ShopSetting.name);
            }
            catch (Exception error)
            {
                Log.Error(error, error.Message);
            }
        }

        // Asks before closing a bill whose payment was already voided or refunded but not yet
        // cancelled.
        public void ShowConfirmCloseAfterVoid()
        {
            // Marks the prompt as showing and clears the mark when the prompt is answered.
            IsShowingConfirmClose = true;
            string key = _hasBeamQrRefund ? "BeamQrRefundCloseMessage" : "RefundCloseVoidedMessage";
            Utility.Instance.ShowConfirmDialog(
                "RefundCloseVoidedTitle".Translate(),
                key.Translate(),
                "Confirm".Translate(),
                "Cancel".Translate(),
                CANCEL_BILL_DIALOG_HOST,
                isConfirmed =>
                {
                    IsShowingConfirmClose = false;
                    if (!isConfirmed) return;
                    _isFinished = true;
                    // Closing here returns Cancel, because the bill itself was never cancelled.
                    SafeRequestClose(new DialogResult(ButtonResult.Cancel));
                });
        }

        private static void ShowAlert(string message)
        {
            // The alert task is not awaited, so callers continue right after it is shown.
            Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), message, "", CANCEL_BILL_DIALOG_HOST);
        }

        #endregion
    }
}
