/*
 * Runs a Prism dialog that lists the payment receipts of one sell-on-credit tax invoice and shows
 * what has been paid and what is still owed. OnDialogOpened reads the invoice and shop setting
 * from the dialog parameters, then LoadReceiptsAsync fetches the receipts by transaction id, sorts
 * them oldest first, turns them into rows and computes the totals. A DispatcherTimer started on
 * open refreshes every row every ten seconds, and OnDialogClosed stops it. Loading and reprinting
 * each set their own flag, and both flags drive the single IsLoading indicator through UpdateBusy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Newtonsoft.Json;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace solbeto.ViewModels
{
    public class PaymentHistorySellOnCreditViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host name passed to every alert dialog raised from this view model.
        /// </summary>
        private const string DIALOG_HOST = "PaymentHistorySellOnCreditViewHost";

        private readonly IDialogService _dialogService;
        private readonly IShopsRepository _repository;

        private TaxInvoiceUsingTransactionHistory _taxInvoice;
        private Shop _shopSetting;

        /// <summary>
        /// Created only by StartRecentTimer and set back to null in OnDialogClosed, so each opening
        /// of the dialog gets at most one timer.
        /// </summary>
        private DispatcherTimer _recentTimer;
        /// <summary>
        /// Re-entry guards for loading and reprinting; UpdateBusy combines them into IsLoading.
        /// </summary>
        private bool _isLoadingReceipts;
        private bool _isReprinting;

        private string _title = "PaymentHistory".Translate();
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private string _billNumber;
        public string BillNumber
        {
            get { return _billNumber; }
            set { SetProperty(ref _billNumber, value); }
        }

        private string _memberName;
        public string MemberName
        {
            get { return _memberName; }
            set { SetProperty(ref _memberName, value); }
        }

        private double _netTotal;
        public double NetTotal
        {
            get { return _netTotal; }
            set { SetProperty(ref _netTotal, value); }
        }

        private double _paidTotal;
        public double PaidTotal
        {
            get { return _paidTotal; }
            set { SetProperty(ref _paidTotal, value); }
        }

        private double _balanceOwed;
        public double BalanceOwed
        {
            get { return _balanceOwed; }
            set { SetProperty(ref _balanceOwed, value); }
        }

        private bool _isPaidInFull;
        public bool IsPaidInFull
        {
            get { return _isPaidInFull; }
            set { SetProperty(ref _isPaidInFull, value); }
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        private bool _isEmpty;
        public bool IsEmpty
        {
            get { return _isEmpty; }
            set { SetProperty(ref _isEmpty, value); }
        }

        /// <summary>
        /// Replaced with a whole new collection on each successful load rather than edited in
        /// place.
        /// </summary>
        private ObservableCollection<PaymentHistoryRow> _rows = new ObservableCollection<PaymentHistoryRow>();
        public ObservableCollection<PaymentHistoryRow> Rows
        {
            get { return _rows; }
            set { SetProperty(ref _rows, value); }
        }

        public DelegateCommand<PaymentHistoryRow> ReprintCommand { get; private set; }
        public DelegateCommand CloseCommand { get; private set; }
        public DelegateCommand RefreshCommand { get; private set; }

        public event Action<IDialogResult> RequestClose;

        public PaymentHistorySellOnCreditViewModel(IDialogService dialogService, IShopsRepository repository)
        {
            _dialogService = dialogService;
            _repository = repository;

            ReprintCommand = new DelegateCommand<PaymentHistoryRow>(OnReprint);
            CloseCommand = new DelegateCommand(() =>
            {
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            });
            // LoadReceiptsAsync returns at once if a load is already running or no invoice was
            // read, so repeated clicks do not start parallel requests.
            RefreshCommand = new DelegateCommand(async () =>
            {
                await LoadReceiptsAsync();
            });
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Stopping and clearing the timer ends the ten-second ticks after close and lets
        /// StartRecentTimer create a fresh timer on the next open.
        /// </summary>
        public void OnDialogClosed()
        {
            if (_recentTimer != null)
            {
                _recentTimer.Stop();
                _recentTimer = null;
            }
        }

        private void StartRecentTimer()
        {
            // Without this guard a second call would add another timer whose Tick handler also
            // walks the rows.
            if (_recentTimer != null) return;
            _recentTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            // DispatcherTimer ticks run on the dispatcher thread, so the handler walks whatever
            // collection Rows holds at that moment.
            _recentTimer.Tick += (s, e) =>
            {
                foreach (var row in Rows)
                {
                    row.RefreshRecent();
                }
            };
            _recentTimer.Start();
        }

        /// <summary>
        /// Declared async void as required by IDialogAware. The timer starts before the parameters
        /// are checked, so it runs even when reading them fails.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            StartRecentTimer();
            try
            {
                // Any failure in this block, including a null invoice reaching _taxInvoice.code,
                // shows an alert and skips the receipt load.
                _taxInvoice = parameters.GetValue<TaxInvoiceUsingTransactionHistory>("TaxInvoice");
                _shopSetting = parameters.GetValue<Shop>("ShopSetting");

                BillNumber = _taxInvoice.code;
                // Trim drops the joining space when one part is empty; firstname "Ann" with an
                // empty lastname gives "Ann".
                MemberName = _taxInvoice.member_detail != null
                    ? (_taxInvoice.member_detail.firstname + " " + _taxInvoice.member_detail.lastname).Trim()
                    : "";
            }
            catch (Exception ex)
            {
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
                return;
            }

            await LoadReceiptsAsync();
        }

        private async Task LoadReceiptsAsync()
        {
            // Without an invoice there is no transaction id to query, and the flag stops a second
            // load overlapping a running one.
            if (_taxInvoice == null || _isLoadingReceipts) return;

            try
            {
                _isLoadingReceipts = true;
                UpdateBusy();

                // A null transaction on the invoice throws here and ends up in the catch block
                // below.
                var response = await _repository.LoadReceiptsByTransactionIdAsync(_taxInvoice.transaction._id);
                // A null response or null data list is treated as no receipts, which leads to
                // IsEmpty being true.
                var receipts = SortOldestFirst(response?.data ?? new List<ReceiptHistoryItem>());

                var rows = new ObservableCollection<PaymentHistoryRow>();
                // Walks the sorted list backwards so the newest receipt is shown first while No
                // keeps its oldest-first position; with 3 receipts, receipts[2] is added first
                // with No 3.
                for (int i = receipts.Count - 1; i >= 0; i--)
                {
                    rows.Add(ToRow(i + 1, receipts[i]));
                }

                // Assigning a new collection raises one property change instead of one
                // notification per added row.
                Rows = rows;
                IsEmpty = rows.Count == 0;

                // Receives the oldest-first list, so its last element is the newest receipt.
                CalculateTotals(receipts);
            }
            catch (Exception ex)
            {
                // On failure the previous rows stay visible, and IsEmpty is recomputed from them.
                IsEmpty = Rows.Count == 0;
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
            finally
            {
                // Cleared in finally so that a failed load still allows a later refresh.
                _isLoadingReceipts = false;
                UpdateBusy();
            }
        }

        private void UpdateBusy()
        {
            // The indicator stays on while either a load or a reprint is in progress.
            IsLoading = _isLoadingReceipts || _isReprinting;
        }

        private static List<ReceiptHistoryItem> SortOldestFirst(List<ReceiptHistoryItem> receipts)
        {
            // Sort by payment date ASC (oldest first), preserving server order
            // on ties; any unparseable date leaves the server order unchanged.
            var indexed = receipts
                .Select((r, index) => new { Receipt = r, Index = index, At = ParseLocalDate(r.create) })
                .ToList();
            // All or nothing: a single unparseable date returns the original list untouched
            // instead of a partial sort.
            if (indexed.Any(x => x.At == null)) return receipts;
            return indexed
                .OrderBy(x => x.At.Value)
                .ThenBy(x => x.Index)
                .Select(x => x.Receipt)
                .ToList();
        }

        private void CalculateTotals(List<ReceiptHistoryItem> receipts)
        {
            // Uses the transaction snapshot on the newest receipt, falling back to the invoice's
            // own transaction when there are no receipts or the newest receipt has none.
            var lastReceiptTransaction = receipts.Count > 0 && receipts[receipts.Count - 1].transaction != null
                ? receipts[receipts.Count - 1].transaction
                : _taxInvoice.transaction;

            if (lastReceiptTransaction == null) return;

            // Net total is grand_total plus rounding_amount, rounded to 2 places away from zero;
            // 100.00 plus -0.25 gives 99.75.
            double netTotal = Math.Round(lastReceiptTransaction.grand_total + lastReceiptTransaction.rounding_amount, 2, MidpointRounding.AwayFromZero);
            double paidTotal;

            // For installment sales the code takes installment_balance as the paid amount, capped
            // at the net total; net 500 with a balance of 520 gives paid 500.
            if (lastReceiptTransaction.installment_status)
            {
                paidTotal = lastReceiptTransaction.installment_balance > netTotal
                    ? netTotal
                    : lastReceiptTransaction.installment_balance;
            }
            else if (receipts.Count == 0)
            {
                // With no receipts and no installments, the invoice's paid flag decides between
                // fully paid and nothing paid.
                paidTotal = _taxInvoice.paid ? netTotal : 0;
            }
            else
            {
                // A non-installment sale with at least one receipt is counted as fully paid.
                paidTotal = netTotal;
            }

            NetTotal = netTotal;
            PaidTotal = paidTotal;
            // Net 99.75 and paid 40 give a balance of 59.75 and IsPaidInFull false; a negative
            // balance is shown as 0 but still counts as paid in full.
            var balance = Math.Round(netTotal - paidTotal, 2, MidpointRounding.AwayFromZero);
            BalanceOwed = balance < 0 ? 0 : balance;
            IsPaidInFull = balance <= 0;
        }

        private PaymentHistoryRow ToRow(int no, ReceiptHistoryItem receipt)
        {
            var tx = receipt.transaction;
            // A receipt counts as an installment only when its installment history has at least
            // one entry.
            bool isInstallment = receipt.installments_history != null && receipt.installments_history.Count > 0;
            double amount;
            if (!isInstallment)
            {
                // The amount is cash tendered minus change, rounded and never below 0; paid 1000
                // with change 250.5 gives 749.5.
                amount = tx != null ? Math.Max(0, Math.Round(tx.paid - tx.change, 2, MidpointRounding.AwayFromZero)) : 0;
            }
            else
            {
                // Installment rows show the amount of that single installment, or 0 when the
                // installment object is missing.
                amount = receipt.installment != null ? receipt.installment.amount_pay : 0;
            }

            string note;
            // Installment receipts show their own note, or "-" when it is blank; every other
            // receipt gets the translated paid-in-full label.
            if (receipt.installment != null || (tx != null && tx.installment_status))
            {
                note = string.IsNullOrWhiteSpace(receipt.installment?.note) ? "-" : receipt.installment.note;
            }
            else
            {
                note = "PaidInFull".Translate();
            }

            // Falls back to "-" when there is no staff detail or the first name is blank.
            string cashier = receipt.staff_detail != null && !string.IsNullOrWhiteSpace(receipt.staff_detail.firstname)
                ? receipt.staff_detail.firstname
                : "-";

            // The source receipt is kept on the row because OnReprint builds its print data from
            // it.
            return new PaymentHistoryRow
            {
                No = no,
                ReceiptCode = receipt.code,
                PaidAt = ParseLocalDate(receipt.create),
                PaidDateText = FormatDate(receipt.create),
                Amount = amount,
                Channel = GetChannelName(receipt),
                Cashier = cashier,
                Note = note,
                Receipt = receipt
            };
        }

        private static DateTime? ParseLocalDate(string value)
        {
            // Same parser as the installment receipt printing so the timestamp
            // stays consistent between the history list and reprinted receipts.
            return InstallmentReceiptPrintHelper.ParseServerLocalTime(value);
        }

        private static string FormatDate(string value)
        {
            var dt = ParseLocalDate(value);
            // Fixed invariant-culture format, so the text does not depend on the machine's
            // regional settings; an unparseable timestamp shows "-".
            return dt == null ? "-" : dt.Value.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string GetChannelName(ReceiptHistoryItem receipt)
        {
            // The installment's payment segment takes precedence over the transaction's, and -1
            // when neither exists falls through to "-".
            var segmentType = receipt.installment != null ? receipt.installment.segment_type : (receipt.transaction != null ? receipt.transaction.segment_type : -1);
            var detail = receipt.installment != null ? receipt.installment.segment_detail_type : receipt.transaction?.segment_detail_type;

            switch (segmentType)
            {
                case 0: return "PaymentCredit".Translate();
                case 1: return "PaymentCash".Translate();
                case 2: return "CreditCard".Translate();
                case 3: return "PayScanTransfer".Translate();
                case 4: return "PayQRPromptPay".Translate();
                case 11: return "PayQRKasikorn".Translate();
                case 15: return "PayQRBeam".Translate();
                case 5: return "DebitCard".Translate();
                case 6:
                    // Shows the provider's th_name unless the provider is named "Other", which
                    // falls back to the generic online label.
                    if (detail?.online_pay_detail != null && detail.online_pay_detail.name != "Other")
                        return detail.online_pay_detail.th_name;
                    return "PaymentOnline".Translate();
                // Marketplace and terminal names are returned as literals without translation.
                case 7: return "Shopee";
                case 8: return "Lazada";
                case 13: return "TikTok";
                case 9: return "EDC";
                case 12:
                    // Shows the delivery provider's name when the detail is present.
                    if (detail?.food_delivery_detail != null) return detail.food_delivery_detail.name;
                    return "Delivery".Translate();
                case 14: return "Tap to Pay";
                default: return "-";
            }
        }

        /// <summary>
        /// Declared async void because it is bound to a command. The guard ignores null rows and
        /// clicks made while a reprint is already running.
        /// </summary>
        private async void OnReprint(PaymentHistoryRow row)
        {
            if (row == null || row.Receipt == null || _isReprinting) return;

            _isReprinting = true;
            UpdateBusy();

            try
            {
                // Reloads the full transaction from the repository for every reprint instead of
                // reusing the invoice held in memory.
                var transaction = await _repository.LoadTransactionByIDAsync(_taxInvoice.transaction._id);
                // Passes this receipt's code, timestamp, installment data and transaction
                // snapshot, so the reprint reflects that particular payment.
                var printData = InstallmentReceiptPrintHelper.Build(
                    transaction,
                    row.Receipt.code,
                    row.Receipt.create,
                    row.Receipt.installment,
                    row.Receipt.installments_history,
                    row.Receipt.transaction);

                // A JSON round trip copies the loaded transaction into a TransactionHistory by
                // matching property names.
                var transactionHistory = JsonConvert.DeserializeObject<TransactionHistory>(
                    JsonConvert.SerializeObject(transaction));

                var parameters = new DialogParameters
                {
                    { "TransactionHistory", transactionHistory },
                    { "ShopSetting", _shopSetting },
                    { "ManualPrintReceipt", printData },
                    { "IsSelectedPaymentReceipt", true }
                };

                // The result callback is empty, so nothing here reacts to how the history dialog
                // closes.
                _dialogService.ShowDialogSafe("TransactionHistoryView", parameters, r => { });
            }
            catch (Exception ex)
            {
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
            finally
            {
                _isReprinting = false;
                UpdateBusy();
            }
        }

        private void ShowAlertMessage(string message, string title)
        {
            // The returned task is not awaited, so the caller continues as soon as the alert has
            // been requested.
            Utility.Instance.ShowAlertDialogAsync(title, message, "", DIALOG_HOST, null);
        }
    }
}
