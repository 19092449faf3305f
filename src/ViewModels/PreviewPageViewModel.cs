/*
 * Shows a bill or receipt preview in a Prism dialog and prints it on A4 paper. When the dialog
 * opens, OnDialogOpened reads the bill data from the dialog parameters and the shop settings,
 * works out the VAT, rounding and total shown, and splits the orders into page-sized
 * TransactionData copies with GetTransactionList. It then numbers every order line across all
 * pages and publishes the pages as TransactionList for the view to bind to. PrintCommand hands the
 * rendered ListView to OnPrinterAsync, which lays it out as a fixed A4 document. CloseCommand
 * closes the dialog with a Cancel result.
 */
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Converter;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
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
using System.Windows.Documents;
using System.Windows.Media;
using Weakly;

namespace solbeto.ViewModels
{
    public class PreviewPageViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Raised by OnClose so the Prism dialog service closes the dialog.
        /// </summary>
        public event Action<IDialogResult> RequestClose;
        private string _title = "ภาพตัวอย่าง";
        public string Title
        {
            get { return this._title; }
            set { this.SetProperty(ref this._title, value); }
        }

        /// <summary>
        /// The view passes the visual to print as the command parameter. OnPrinterAsync only prints
        /// it when it is a ListView.
        /// </summary>
        public DelegateCommand<Visual> PrintCommand { get; private set; }
        public DelegateCommand CloseCommand { get; private set; }
                
        private double _totalDeposit;
        public double TotalDeposit
        {
            get { return this._totalDeposit; }
            set { this.SetProperty(ref this._totalDeposit, value); }
        }

        private SegmentDetail _cashSegmentDetail;
        public SegmentDetail CashSegmentDetail
        {
            get { return this._cashSegmentDetail; }
            set { this.SetProperty(ref this._cashSegmentDetail, value); }
        }

        private SegmentDetail _transferSegmentDetail;
        public SegmentDetail TransferSegmentDetail
        {
            get { return this._transferSegmentDetail; }
            set { this.SetProperty(ref this._transferSegmentDetail, value); }
        }

        private SegmentDetail _onlineSegmentDetail;
        public SegmentDetail OnlineSegmentDetail
        {
            get { return this._onlineSegmentDetail; }
            set { this.SetProperty(ref this._onlineSegmentDetail, value); }
        }

        private SegmentDetail _creditCardSegmentDetail;
        public SegmentDetail CreditCardSegmentDetail
        {
            get { return this._creditCardSegmentDetail; }
            set { this.SetProperty(ref this._creditCardSegmentDetail, value); }
        }

        private string _referenceId;
        public string ReferenceId {
            get { return this._referenceId; }
            set { this.SetProperty(ref this._referenceId, value); }
        }

        private string _referenceIdLabelTH;
        public string ReferenceIdLabelTH
        {
            get { return this._referenceIdLabelTH; }
            set { this.SetProperty(ref this._referenceIdLabelTH, value); }
        }

        private string _referenceIdLabelEN;
        public string ReferenceIdLabelEN
        {
            get { return this._referenceIdLabelEN; }
            set { this.SetProperty(ref this._referenceIdLabelEN, value); }
        }

        private string _deadLineLabelTH;
        public string DeadLineLabelTH
        {
            get { return this._deadLineLabelTH; }
            set { this.SetProperty(ref this._deadLineLabelTH, value); }
        }

        private string _deadLineLabelEN;
        public string DeadLineLabelEN
        {
            get { return this._deadLineLabelEN; }
            set { this.SetProperty(ref this._deadLineLabelEN, value); }
        }

        private string _deadLineLabelDate;
        public string DeadLineLabelDate
        {
            get { return this._deadLineLabelDate; }
            set { this.SetProperty(ref this._deadLineLabelDate, value); }
        }

        /// <summary>
        /// Picks the page height limit in GetTransactionList: types 0 and 2 allow 273.9 units of
        /// order rows per page, and every other value allows 323.7.
        /// </summary>
        private int _previewPageType;
        public int PreviewPageType
        {
            get { return this._previewPageType; }
            set { this.SetProperty(ref this._previewPageType, value); }
        }

        private Shop _shopSetting;
        public Shop ShopSetting
        {
            get { return this._shopSetting; }
            set { this.SetProperty(ref this._shopSetting, value); }
        }

        private TitleData _titleOnBill;
        public TitleData TitleOnBill
        {
            get { return this._titleOnBill; }
            set { this.SetProperty(ref this._titleOnBill, value); }
        }

        private TaxInvoice _dataOnBill;
        public TaxInvoice DataOnBill
        {
            get { return this._dataOnBill; }
            set { this.SetProperty(ref this._dataOnBill, value); }
        }

        private TransactionData _transactionDataOnBill;
        public TransactionData TransactionDataOnBill
        {
            get { return this._transactionDataOnBill; }
            set { this.SetProperty(ref this._transactionDataOnBill, value); }
        }

        /// <summary>
        /// Copied from TransactionDataOnBill.version_code when the dialog opens. A value of 2 or
        /// more means VAT and rounding are read as stored, and lower values mean VAT is
        /// recalculated.
        /// </summary>
        private int _calculateVersionCode;
        public int CalculateVersionCode
        {
            get { return this._calculateVersionCode; }
            set { this.SetProperty(ref this._calculateVersionCode, value); }
        }

        private string _billReference;
        public string BillReference
        {
            get { return this._billReference; }
            set { this.SetProperty(ref this._billReference, value); }
        }

        private string _referenceType;
        public string ReferenceType
        {
            get { return this._referenceType; }
            set { this.SetProperty(ref this._referenceType, value); }
        }

        private string _billType;
        public string BillType
        {
            get { return this._billType; }
            set { this.SetProperty(ref this._billType, value); }
        }

        private double _totalPaid;
        public double TotalPaid
        {
            get { return _totalPaid; }
            set { this.SetProperty(ref this._totalPaid, value); }
        }

        private double _vatPercent;
        public double VatPercent
        {
            get { return _vatPercent; }
            set { this.SetProperty(ref this._vatPercent, value); }
        }

        private double _roundingAmount;
        public double RoundingAmount
        {
            get { return _roundingAmount; }
            set { this.SetProperty(ref this._roundingAmount, value); }
        }

        private double _vatValue;
        public double VatValue
        {
            get { return _vatValue; }
            set { this.SetProperty(ref this._vatValue, value); }
        }

        private ObservableCollection<TransactionData> _transactionList;
        public ObservableCollection<TransactionData> TransactionList
        {
            get { return this._transactionList; }
            set { this.SetProperty(ref this._transactionList, value); }
        }

        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get { return this._solveNorettings; }
            set { this.SetProperty(ref this._solveNorettings, value); }
        }

        private bool _isShowDeposit;
        /// <summary>
        /// Reset to false each time the dialog opens. Nothing else in this class sets it.
        /// </summary>
        public bool isShowDeposit
        {
            get { return this._isShowDeposit; }
            set { this.SetProperty(ref this._isShowDeposit, value); }
        }

        /// <summary>
        /// Created in the constructor and used when the dialog opens to load the shop settings.
        /// </summary>
        public RealmManager _realmManager { get; set; }

        public PreviewPageViewModel()
        {
            _realmManager = new RealmManager();

            // The command lambda is async void in effect, so OnPrinterAsync reports its own errors
            // through its catch block.
            PrintCommand = new DelegateCommand<Visual>(async visual =>
            {
                await OnPrinterAsync(visual);
            });
            CloseCommand = new DelegateCommand(OnClose);
        }

        private void OnClose()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Splits TransactionDataOnBill into one cloned transaction per printed page, each holding
        /// only the orders that fit on it. The order numbers keep running across pages instead of
        /// restarting.
        /// </summary>
        private List<TransactionData> GetTransactionList()
        {
            List<TransactionData> transactionList = new List<TransactionData>();

            // Each order takes 16.9 units per text line plus 8 units of padding. A plain order is
            // 24.9 units high, and an order with serial numbers and both IMEI values is 4 lines,
            // or 75.6 units.
            double lineHeight = 16.9, totalLineHeight = 0;
            int padding = 8;
            int index = 0, number = 1;

            // The first page is a clone of the bill with its order list emptied, so it keeps the
            // bill's header fields and gets orders only from the loop below.
            transactionList.Add(ObjectCopier.Clone(TransactionDataOnBill));
            transactionList[index].order_list.Clear();
            TransactionDataOnBill.order_list.ToList().ForEach(order =>
            {
                // Every order has at least one line. A non-empty serial_numbers list adds one
                // line, and only the first serial's IMEI fields can add up to two more.
                var orderLine = 0;
                orderLine++;

                var serial_numbers = order.serial_numbers;
                if (serial_numbers != null && serial_numbers.Count > 0)
                {
                    orderLine++;
                    if (!string.IsNullOrWhiteSpace(serial_numbers[0].imei_one)) orderLine++;
                    if (!string.IsNullOrWhiteSpace(serial_numbers[0].imei_two)) orderLine++;
                }

                totalLineHeight += (lineHeight * orderLine) + padding;
                var maxHeight = 323.7;
                if (PreviewPageType == 0 || PreviewPageType == 2)
                    maxHeight = 273.9;
                // The height is rounded to 2 decimals so that summed floating-point steps land on
                // the limit exactly. With plain orders, 11 × 24.9 = 273.9 and 13 × 24.9 = 323.7,
                // so a page holds 11 or 13 such orders.
                if (Math.Round(totalLineHeight, 2) >= maxHeight)
                {
                    // The order that reaches or passes the limit still goes on the current page,
                    // and the break happens after it.
                    order.number = number;
                    transactionList[index].order_list.Add(order);
                    number++;
                    // A new page is started only while more orders remain. If the last order fills
                    // a page exactly, no empty trailing page is added.
                    if (number <= TransactionDataOnBill.order_list.Count) //Add new transaction if order list not number out of range
                    {
                        transactionList.Add(ObjectCopier.Clone(TransactionDataOnBill));
                        orderLine = 0;
                        totalLineHeight = 0;
                        index++;
                        transactionList[index].order_list.Clear();
                    }
                }
                else
                {
                    order.number = number;
                    transactionList[index].order_list.Add(order);
                    number++;
                }
            });

            return transactionList;
        }

        /// <summary>
        /// Prints the preview ListView on A4. The row height of the first item's container goes to
        /// PrinterHelper, so the list must hold at least one item and that item must have a
        /// generated container.
        /// </summary>
        private async Task OnPrinterAsync(Visual visual)
        {
            try
            {
                var element = visual as FrameworkElement;
                if (element == null) return;

                // Queuing at Render priority means the element comes back only after work queued
                // at higher priorities, such as layout, has been processed.
                var elementForPrinter = await System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeAsync(() => element, System.Windows.Threading.DispatcherPriority.Render);
                var listView = elementForPrinter as ListView;
                if (listView.Items.Count == 0)
                    return;

                ListViewItem listBoxItemObj = (ListViewItem)listView.ItemContainerGenerator.ContainerFromItem(listView.Items[0]);
                var printDlg = new PrintDialog();
                // A4 is set on the print ticket before the dialog opens, so the dialog starts with
                // that paper size.
                var pageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
                printDlg.PrintTicket.PageMediaSize = pageMediaSize;

                // ShowDialog returns false when the user cancels, and then nothing is printed.
                bool? isPrint = printDlg.ShowDialog();
                if (isPrint == false)
                    return;
             
                // Waits 200 ms after the print dialog closes, before the document is built from
                // the live element.
                await Task.Delay(200);
                FixedDocument doc = PrinterHelper.GetFixedDocumentForA4(elementForPrinter, printDlg, new Thickness(0, 0, 0, 0), listBoxItemObj.ActualHeight);
                printDlg.PrintDocument(doc.DocumentPaginator, "OBLAREX Receipt Full");
            }
            catch (Exception ex)
            {
                // Any failure while printing is shown to the user as an alert with the exception
                // message.
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }

        /// <summary>
        /// Sends one analytics event per successful open of the preview.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            var attributes = new Dictionary<string, string>
            {
                { "EventAction", "Navigate" }
            };
            Analytics.TrackEvent("PreviewPageView", attributes);
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }

        /// <summary>
        /// Fills the preview from the dialog parameters. Each key is optional, and a missing key
        /// leaves the property at its earlier value. The order of steps matters:
        /// TransactionDataOnBill must be set before the totals are computed and before
        /// GetTransactionList runs.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            try
            {
                // Taken from the shared Utility instance on every open, so it matches the current
                // app-wide settings.
                SolveNorettings = Utility.Instance.SolveNorettings;

                isShowDeposit = false;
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
                    // DataOnBill is passed as a JSON string and deserialized into a TaxInvoice.
                    // The other values are passed as objects.
                    var dataOnBillJson = parameters.GetValue<string>("DataOnBill");
                    DataOnBill = JsonConvert.DeserializeObject<TaxInvoice>(dataOnBillJson);
                }

                if (parameters.ContainsKey("ReferenceId"))
                {
                    ReferenceId = parameters.GetValue<string>("ReferenceId");
                }

                if (parameters.ContainsKey("TransactionDataOnBill"))
                {
                    TransactionDataOnBill = parameters.GetValue<TransactionData>("TransactionDataOnBill");
                    // The version code is read as soon as the transaction arrives, because it
                    // decides below how VAT and rounding are obtained.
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

                ShopSetting = _realmManager.GetShopSetting();
                // A VAT-registered shop gets tax-invoice number labels. Otherwise the labels use
                // the plain invoice number wording.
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
                // The due date text is derived from DataOnBill by the converter, so DataOnBill
                // should already be set by the parameters.
                DeadLineLabelDate = new GetDeadLineDateConverter().Convert(DataOnBill);

                if (CalculateVersionCode >= 2)
                {
                    VatValue = TransactionDataOnBill.total_vat;
                    // Prefers the rounding amount excluding VAT, and falls back to rounding_amount
                    // when that value is exactly 0.
                    RoundingAmount = TransactionDataOnBill.rounding_amount_exclude_vat != 0 ? TransactionDataOnBill.rounding_amount_exclude_vat : TransactionDataOnBill.rounding_amount;
                }
                else
                {
                    int decimalPlaces = Utility.Instance.ShopCurrency.decimal_places;
                    // For older records, VAT is recomputed from the subtotals and grand total at
                    // the shop currency's decimal places. It is 0 when the transaction is not
                    // VAT-registered.
                    VatValue = TransactionDataOnBill.register_vat ? ShopHelper.Instance.GetVatForReceipt(TransactionDataOnBill.sub_total_exclude_vat, TransactionDataOnBill.sub_total, TransactionDataOnBill.grand_total, decimalPlaces) : 0;
                    RoundingAmount = TransactionDataOnBill.rounding_amount;
                }

                // The total paid is always grand_total plus rounding_amount, whichever
                // RoundingAmount was chosen above. For example, a grand_total of 100.25 with a
                // rounding_amount of -0.25 gives 100.
                TotalPaid = TransactionDataOnBill.grand_total.Addition(TransactionDataOnBill.rounding_amount).ToDouble();
                // tax_percent is stored as a fraction, so 0.07 is shown as 7.
                VatPercent = TransactionDataOnBill.tax_percent * 100;

                List<TransactionData> transactionsList = GetTransactionList();
                // Each page's orders are prepared for the receipt with that page's own rounding,
                // discount-rounding, tax-inclusive and buyer settings.
                transactionsList.ForEach(transaction =>
                {
                    var setting_shop_tax_inclusive = transaction.setting_shop_tax_inclusive;
                    var order_price_rounding_rule = transaction.order_price_rounding_rule;
                    var order_price_rounding_rule_value = transaction.order_price_rounding_rule_value;
                    var buyer_detail = transaction.buyer_detail;

                    ShopHelper.Instance.HandleUpdateOrderListForReceipt(transaction.order_list, buyer_detail,
                        order_price_rounding_rule, order_price_rounding_rule_value, transaction.ceiling_status,
                        setting_shop_tax_inclusive, transaction.order_discount_rounding_rule,transaction.order_discount_rounding_rule_value);
                });

                // Line indexes start at 1 and continue across pages. With 11 orders on page one,
                // the first order on page two gets index 12.
                int lineIndex = 1;
                transactionsList.ForEach(transaction =>
                {
                    transaction.order_list.ForEach(order =>
                    {
                        order.lineIndex = lineIndex;
                        lineIndex++;
                    });
                });

                // A new collection is assigned, so the view gets a single change notification for
                // the full set of pages.
                TransactionList = new ObservableCollection<TransactionData>(transactionsList);
                SendTrackNavigateAnlytics();
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}
