/*
 * Backs a print-preview dialog for a credit-sale bill. OnDialogOpened reads the dialog parameters
 * into bindable properties, works out deposit, VAT, rounding and the paid total, and then calls
 * GetTransactionList. GetTransactionList splits the bill's order lines into page-sized copies of
 * the transaction, and those pages fill TransactionList. PrintCommand later prints the bound
 * ListView on A4 paper through PrinterHelper. TransactionDataOnBill must be final before
 * GetTransactionList runs, because every page is cloned from it.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Converter;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using solbeto.Views;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using System.Windows.Documents;

namespace solbeto.ViewModels
{
    public class PreviewPageSellOnCreditViewModel : BindableBase, IDialogAware
    {
        private string _title = "ภาพตัวอย่าง";
        private string _deadLineLabelTH;
        private string _deadLineLabelEN;
        private string _referenceId;
        private string _referenceIdLabelTH;
        private string _referenceIdLabelEN;
        private string _deadLineLabelDate;
        /// <summary>
        /// Compared against ReceiptType values; it picks the page height in GetTransactionList and
        /// turns on the withholding-tax installment layout.
        /// </summary>
        private int _previewPageType;
        private Shop _shopSetting;
        private TitleData _titleOnBill;
        private TaxInvoice _dataOnBill;
        private ReceiptInvoice _receiptInvoice;
        private TransactionData _transactionDataOnBill;
        /// <summary>
        /// Copied from the transaction's version_code. A value of 2 or more uses the stored VAT
        /// total, and lower values recompute VAT.
        /// </summary>
        private int _calculateVersionCode;
        private string _billReference;
        private string _referenceType;
        private string _billType;
        private double _totalPaid;
        private double _roundingAmount;
        private double _vatPercent;
        private double _vatValue;
        /// <summary>
        /// When true, TotalDeposit sums every installment except the last one and is subtracted
        /// from TotalPaid.
        /// </summary>
        private bool _isShowDeposit;
        private double _totalDeposit;
        /// <summary>
        /// True only for a withholding-tax preview with exactly one installment and no
        /// multi-channel payment.
        /// </summary>
        private bool _isInstallmentReceipt;
        private string _installmentNote;
        private double _installmentBalanceOwed;
        private ObservableCollection<TransactionData> _transactionList;
        private SolveNorettings _solveNorettings;
        private SegmentDetail _cashSegmentDetail;
        private SegmentDetail _transferSegmentDetail;
        private SegmentDetail _onlineSegmentDetail;
        private SegmentDetail _creditCardSegmentDetail;
        public string Title { get => _title; set => SetProperty(ref _title, value); }
        public string DeadLineLabelTH { get => _deadLineLabelTH; set => SetProperty(ref _deadLineLabelTH, value); }
        public string DeadLineLabelEN { get => _deadLineLabelEN; set => SetProperty(ref _deadLineLabelEN, value); }
        public string ReferenceId { get => _referenceId; set => SetProperty(ref _referenceId, value); }
        public string ReferenceIdLabelTH { get => _referenceIdLabelTH; set => SetProperty(ref _referenceIdLabelTH, value); }
        public string ReferenceIdLabelEN { get => _referenceIdLabelEN; set => SetProperty(ref _referenceIdLabelEN, value); }
        public string DeadLineLabelDate { get => _deadLineLabelDate; set => SetProperty(ref _deadLineLabelDate, value); }
        public int PreviewPageType { get => _previewPageType; set => SetProperty(ref _previewPageType, value); }
        public Shop ShopSetting { get => _shopSetting; set => SetProperty(ref _shopSetting, value); }
        public TitleData TitleOnBill { get => _titleOnBill; set => SetProperty(ref _titleOnBill, value); }
        public TaxInvoice DataOnBill { get => _dataOnBill; set => SetProperty(ref _dataOnBill, value); }

        public ReceiptInvoice ReceiptInvoice { get => _receiptInvoice; set => SetProperty(ref _receiptInvoice, value); }

        public TransactionData TransactionDataOnBill { get => _transactionDataOnBill; set => SetProperty(ref _transactionDataOnBill, value); }
        public int CalculateVersionCode { get => _calculateVersionCode; set => SetProperty(ref _calculateVersionCode, value); }
        public string BillReference { get => _billReference; set => SetProperty(ref _billReference, value); }
        public string ReferenceType { get => _referenceType; set => SetProperty(ref _referenceType, value); }
        public string BillType { get => _billType; set => SetProperty(ref _billType, value); }
        public double TotalPaid { get => _totalPaid; set => SetProperty(ref _totalPaid, value); }
        public double RoundingAmount { get => _roundingAmount; set => SetProperty(ref _roundingAmount, value); }
        public double VatPercent { get => _vatPercent; set => SetProperty(ref _vatPercent, value); }
        public double VatValue { get => _vatValue; set => SetProperty(ref _vatValue, value); }
        public bool isShowDeposit { get => _isShowDeposit; set => SetProperty(ref _isShowDeposit, value); }
        public double TotalDeposit { get => _totalDeposit; set => SetProperty(ref _totalDeposit, value); }
        public bool isInstallmentReceipt { get => _isInstallmentReceipt; set => SetProperty(ref _isInstallmentReceipt, value); }
        public string InstallmentNote { get => _installmentNote; set => SetProperty(ref _installmentNote, value); }
        public double InstallmentBalanceOwed { get => _installmentBalanceOwed; set => SetProperty(ref _installmentBalanceOwed, value); }

        public ObservableCollection<TransactionData> TransactionList { get => _transactionList; set => SetProperty(ref _transactionList, value); }

        public SolveNorettings SolveNorettings { get => _solveNorettings; set => SetProperty(ref _solveNorettings, value); }
        public DelegateCommand<Visual> PrintCommand { get; private set; }
        public DelegateCommand CloseCommand { get; private set; }

        /// <summary>
        /// Created in the constructor and used in OnDialogOpened to load the shop settings.
        /// </summary>
        public RealmManager _realmManager { get; set; }
        public event Action<IDialogResult> RequestClose;

        public PreviewPageSellOnCreditViewModel()
        {
            _realmManager = new RealmManager();
            // The visual passed in as the command parameter must be the ListView that holds the
            // pages, or OnPrinterAsync returns without printing.
            PrintCommand = new DelegateCommand<Visual>(async (Visual visual) => await OnPrinterAsync(visual));
            CloseCommand = new DelegateCommand(OnClose);
        }

        private void OnClose()
        {
            // Closing always reports Cancel; this dialog returns no data.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Splits TransactionDataOnBill.order_list into pages, each a clone of the transaction
        /// holding only its own orders. An order takes one 16.9-high line, one more when it has
        /// serial numbers, and one more for each non-blank IMEI on its first serial number, plus 8
        /// of padding. Numbering runs on across pages. An empty order list gives one page with no
        /// orders.
        /// </summary>
        private List<TransactionData> GetTransactionList()
        {
            List<TransactionData> transactionData = new List<TransactionData>();
            var lineHeight = 16.9;
            var padding = 8;
            var index = 0;
            double totalLineHeight = 0;
            int number = 1;
            // The first page always exists. Its cloned order list is cleared so that only orders
            // placed by this loop appear on it.
            transactionData.Add(ObjectCopier.Clone<TransactionData>(TransactionDataOnBill));
            transactionData[index].order_list.Clear();
            // ToList copies the list, so the orders are the same objects, and setting order.number
            // changes them where they sit in TransactionDataOnBill as well.
            TransactionDataOnBill.order_list.ToList().ForEach(order =>
            {
                int totalLine = 0;
                totalLine++;
                IList<SerialNumber> serialNumbers = order.serial_numbers;
                if (serialNumbers != null && serialNumbers.Count > 0)
                {
                    totalLine++;
                    if (!string.IsNullOrWhiteSpace(serialNumbers[0].imei_one))
                    {
                        totalLine++;
                    }
                    if (!string.IsNullOrWhiteSpace(serialNumbers[0].imei_two))
                    {
                        totalLine++;
                    }
                }
                totalLineHeight += (lineHeight * totalLine) + padding;
                // 323.7 is the usable height for other receipt types; normal and withholding-tax
                // pages get 273.9, and customer copies get 174.3.
                double pageHeight = 323.7;
                if (PreviewPageType == (int)ReceiptType.NORMAL || PreviewPageType == (int)ReceiptType.WITHHOLDING_TAX)
                {
                    pageHeight = 273.9;
                }
                else if (PreviewPageType == (int)ReceiptType.CUSTOMER_COPY)
                {
                    pageHeight = 174.3;
                }
                // An order that reaches or passes the limit still goes on the current page, which
                // then closes. For example, plain orders of 24.9 each on a normal page reach
                // exactly 273.9 at the eleventh order. Rounding to two places keeps floating-point
                // drift from pushing that onto a twelfth.
                if (Math.Round(totalLineHeight, 2) >= pageHeight)
                {
                    order.number = number;
                    transactionData[index].order_list.Add(order);
                    number++;
                    // A new page is opened only while orders remain, so no empty trailing page is
                    // made.
                    if (number <= TransactionDataOnBill.order_list.Count)
                    {
                        transactionData.Add(ObjectCopier.Clone<TransactionData>(TransactionDataOnBill));
                        totalLine = 0;
                        totalLineHeight = 0;
                        index++;
                        transactionData[index].order_list.Clear();
                    }
                }
                else
                {
                    order.number = number;
                    transactionData[index].order_list.Add(order);
                    number++;
                }
            });
            return transactionData;
        }

        /// <summary>
        /// Prints the preview on A4 paper. It passes the height of the first row to PrinterHelper
        /// along with the element, and returns early when the element is not a FrameworkElement,
        /// has no items, or the user cancels the print dialog.
        /// </summary>
        private async Task OnPrinterAsync(Visual visual)
        {
            if (!(visual is FrameworkElement elem))
            {
                return;
            }
            // Queued at Render priority on the current dispatcher, so layout work waiting at
            // higher priority runs before the element is used.
            var elementForPrinter = await Dispatcher.CurrentDispatcher.InvokeAsync(() => elem, DispatcherPriority.Render);
            var listView = elementForPrinter as ListView;
            if (listView.Items.Count == 0)
            {
                return;
            }
            // Only the first row's container is read, and its ActualHeight is the row height
            // passed on to PrinterHelper.
            var listBoxItemObj = (ListViewItem)listView.ItemContainerGenerator.ContainerFromItem(listView.Items[0]);
            PrintDialog printDialog = new PrintDialog();
            var pageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
            printDialog.PrintTicket.PageMediaSize = pageMediaSize;
            if (printDialog.ShowDialog() == false)
            {
                return;
            }
            // Waits 200 ms after the print dialog closes before the fixed document is built from
            // the element.
            await Task.Delay(200);
            var fixedDocument = PrinterHelper.GetFixedDocumentForA4(elementForPrinter, printDialog, new Thickness(0, 0, 0, 0), listBoxItemObj.ActualHeight);
            printDialog.PrintDocument(fixedDocument.DocumentPaginator, "OBLAREX Receipt Full");
        }

        /// <summary>
        /// Sends a navigation event to App Center Analytics. OnDialogOpened calls it only when its
        /// whole try block succeeds.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("PreviewPageView", new System.Collections.Generic.Dictionary<string, string>() { { "EventAction", "Navigate" } });
        }
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }
        public SegmentDetail CashSegmentDetail { get => _cashSegmentDetail; set => SetProperty(ref _cashSegmentDetail, value); }
        public SegmentDetail TransferSegmentDetail { get => _transferSegmentDetail; set => SetProperty(ref _transferSegmentDetail, value); }
        public SegmentDetail OnlineSegmentDetail { get => _onlineSegmentDetail; set => SetProperty(ref _onlineSegmentDetail, value); }
        public SegmentDetail CreditCardSegmentDetail { get => _creditCardSegmentDetail; set => SetProperty(ref _creditCardSegmentDetail, value); }

        /// <summary>
        /// Every parameter is optional. Shop settings and TransactionDataOnBill are still used
        /// without a check; any exception is logged and shown, and the dialog stays open with
        /// whatever was set before the failure.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");
            try
            {
                // Global settings are read again on every open.
                SolveNorettings = Utility.Instance.SolveNorettings;
                if (parameters.ContainsKey("PreviewPageType"))
                {
                    PreviewPageType = parameters.GetValue<int>("PreviewPageType");
                }
                if (parameters.ContainsKey("TitleOnBill"))
                {
                    TitleOnBill = parameters.GetValue<TitleData>("TitleOnBill");
                }
                if (parameters.ContainsKey("DataOnBill"))
                {
                    var dataOnBill = parameters.GetValue<string>("DataOnBill");
                    DataOnBill = JsonConvert.DeserializeObject<TaxInvoice>(dataOnBill);
                }
                if (parameters.ContainsKey("ReceiptInvoice") || parameters.ContainsKey("ReceiptInvoiceExcludeTransaction"))
                {
                    if (parameters.ContainsKey("ReceiptInvoice"))
                    {
                        ReceiptInvoice = parameters.GetValue<ReceiptInvoice>("ReceiptInvoice");
                    }
                    else
                    {
                        ReceiptInvoiceExcludeTransaction receiptInvoiceExcludeTransaction = parameters.GetValue<ReceiptInvoiceExcludeTransaction>("ReceiptInvoiceExcludeTransaction");
                        // A JSON round trip converts the transaction-less invoice into a
                        // ReceiptInvoice. Fields with matching names carry over, and the rest keep
                        // their defaults.
                        ReceiptInvoice = JsonConvert.DeserializeObject<ReceiptInvoice>(JsonConvert.SerializeObject(receiptInvoiceExcludeTransaction));
                    }
                    // For each payment channel, only the first installment of a matching segment
                    // type supplies the segment details. Transfer and cheque share one slot, and
                    // online banking and deferred share another.
                    var installmentAtCash = ReceiptInvoice.installments_history?.Where(installment => installment.segment_type == (int)SegmentType.Cash).FirstOrDefault();
                    var installmentAtTransferOrCheque = ReceiptInvoice.installments_history?.Where(installment => installment.segment_type == (int)SegmentType.Transfer || installment.segment_type == (int)SegmentType.Cheque).FirstOrDefault();
                    var installmentAtCrypto = ReceiptInvoice.installments_history?.Where(installment => installment.segment_type == (int)SegmentType.Crypto).FirstOrDefault();
                    var installmentAtOnlineBanking = ReceiptInvoice.installments_history?.Where(installment => installment.segment_type == (int)SegmentType.OnlineBanking || installment.segment_type == (int)SegmentType.Deferred).FirstOrDefault();
                    if (installmentAtCash != null)
                    {
                        CashSegmentDetail = ObjectCopier.Clone<SegmentDetail>(installmentAtCash.segment_detail_type);
                    }
                    if (installmentAtTransferOrCheque != null)
                    {
                        TransferSegmentDetail = ObjectCopier.Clone<SegmentDetail>(installmentAtTransferOrCheque.segment_detail_type);
                    }
                    if (installmentAtCrypto != null)
                    {
                        OnlineSegmentDetail = ObjectCopier.Clone<SegmentDetail>(installmentAtCrypto.segment_detail_type);
                    }
                    if (installmentAtOnlineBanking != null)
                    {
                        CreditCardSegmentDetail = ObjectCopier.Clone<SegmentDetail>(installmentAtOnlineBanking.segment_detail_type);
                    }
                    var installments = ReceiptInvoice.installments_history;
                    // With no installment history, or an empty one, neither branch runs, and
                    // isShowDeposit keeps its earlier value.
                    if (installments != null && installments.Count == 1)
                    {
                        isShowDeposit = false;
                    }
                    if (installments != null && installments.Count > 1)
                    {
                        isShowDeposit = true;
                    }
                    // A multi-channel payment always hides the deposit, even when there are
                    // several installments.
                    if (ReceiptInvoice.transaction != null && ReceiptInvoice.transaction.multi_channel_payment)
                    {
                        isShowDeposit = false;
                    }
                    if (isShowDeposit)
                    {
                        // Skip(0) leaves the list unchanged, so this takes every installment
                        // except the last. For installments of 300, 200 and 500 the deposit is
                        // 500.
                        var installmentList = Enumerable.Take(Enumerable.Skip(installments, 0), installments.Count - 1).ToList();
                        // Summed from a decimal seed of 0.00 and converted to double only at the
                        // end.
                        TotalDeposit = installmentList.Aggregate(0.00M, (pre, current) => pre.Addition(current.amount_pay)).ToDouble();
                    }
                    else
                    {
                        TotalDeposit = 0.0;
                    }
                }
                if (parameters.ContainsKey("ReferenceId"))
                {
                    ReferenceId = parameters.GetValue<string>("ReferenceId");
                }
                if (parameters.ContainsKey("TransactionDataOnBill"))
                {
                    TransactionDataOnBill = parameters.GetValue<TransactionData>("TransactionDataOnBill");
                    CalculateVersionCode = TransactionDataOnBill.version_code;
                }
                if (parameters.ContainsKey("BillReference"))
                {
                    BillReference = parameters.GetValue<string>("BillReference");
                }
                if (parameters.ContainsKey("ReferenceType"))
                {
                    ReferenceType = parameters.GetValue<string>("ReferenceType");
                }
                if (parameters.ContainsKey("BillType"))
                {
                    BillType = parameters.GetValue<string>("BillType");
                }
                // Loaded from local storage on every open. The label pair depends on whether the
                // shop is VAT-registered.
                ShopSetting = _realmManager.GetShopSetting();
                if (ShopSetting.register_vat)
                {
                    ReferenceIdLabelTH = "เลขที่ใบกำกับภาษี";
                    ReferenceIdLabelEN = "Tax INV No.";
                }
                else
                {
                    ReferenceIdLabelTH = "เลขที่ใบแจ้งหนี้";
                    ReferenceIdLabelEN = "INV No.";
                }
                DeadLineLabelTH = "วันที่ครบกำหนดชำระ";
                DeadLineLabelEN = "Payment Due Date";
                DeadLineLabelDate = new GetDeadLineDateConverter().Convert(DataOnBill);
                // Grand total plus rounding minus the deposit. For example, 1000 + 0 − 500 gives
                // 500 still to pay.
                TotalPaid = TransactionDataOnBill.grand_total.Addition(TransactionDataOnBill.rounding_amount).Subtract(TotalDeposit).ToDouble();
                // Stored as a fraction, so 0.07 becomes 7.
                VatPercent = TransactionDataOnBill.tax_percent * 100;
                if (CalculateVersionCode >= 2)
                {
                    VatValue = TransactionDataOnBill.total_vat;
                    // Prefers the rounding that excludes VAT; the overall rounding amount is used
                    // only when that value is exactly 0.
                    RoundingAmount = TransactionDataOnBill.rounding_amount_exclude_vat != 0.0 ? TransactionDataOnBill.rounding_amount_exclude_vat : TransactionDataOnBill.rounding_amount;
                }
                else
                {
                    var decimal_places = Utility.Instance.ShopCurrency.decimal_places;
                    // Older transactions get their VAT recomputed from the subtotals at the shop
                    // currency's decimal places, and it is 0 when the transaction is not
                    // VAT-registered.
                    VatValue = TransactionDataOnBill.register_vat ? ShopHelper.Instance.GetVatForReceipt(TransactionDataOnBill.sub_total_exclude_vat, TransactionDataOnBill.sub_total, TransactionDataOnBill.grand_total, decimal_places) : 0.0;
                    RoundingAmount = TransactionDataOnBill.rounding_amount;
                }
                if (PreviewPageType == (int)ReceiptType.WITHHOLDING_TAX && ReceiptInvoice?.installments_history != null && ReceiptInvoice.installments_history.Count == 1 && !TransactionDataOnBill.multi_channel_payment)
                {
                    isInstallmentReceipt = true;
                }
                else
                {
                    isInstallmentReceipt = false;
                }
                // A single installment prints only that payment: its note, balance owed and amount
                // paid. Rounding is cleared, and discount and service charge are zeroed on a clone
                // that replaces TransactionDataOnBill. This must happen before GetTransactionList,
                // because every page is cloned from the replaced transaction.
                if (isInstallmentReceipt)
                {
                    var lastInstallment = ReceiptInvoice.installments_history[0];
                    InstallmentNote = lastInstallment.note;
                    InstallmentBalanceOwed = lastInstallment.balance_owed;
                    TotalPaid = lastInstallment.amount_pay;
                    RoundingAmount = 0.0;
                    var newTransaction = ObjectCopier.Clone<TransactionData>(TransactionDataOnBill);
                    newTransaction.discount = 0D;
                    newTransaction.service_charge_total = 0D;
                    TransactionDataOnBill = newTransaction;
                }
                var transactionList = GetTransactionList();
                // Each page's orders are reworked with that page's own tax-inclusive flag, buyer
                // and rounding rules.
                transactionList.ForEach(transaction =>
                {
                    var setting_shop_tax_inclusive = transaction.setting_shop_tax_inclusive;
                    var order_price_rounding_rule = transaction.order_price_rounding_rule;
                    var order_price_rounding_rule_value = transaction.order_price_rounding_rule_value;
                    var buyerDetail = transaction.buyer_detail;
                    ShopHelper.Instance.HandleUpdateOrderListForReceipt(transaction.order_list, buyerDetail, order_price_rounding_rule, order_price_rounding_rule_value, transaction.ceiling_status, setting_shop_tax_inclusive, transaction.order_discount_rounding_rule, transaction.order_discount_rounding_rule_value);
                });
                // A new collection replaces the old one, so the view rebinds to the full set of
                // pages at once.
                TransactionList = new ObservableCollection<TransactionData>(transactionList);
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }
    }
}
