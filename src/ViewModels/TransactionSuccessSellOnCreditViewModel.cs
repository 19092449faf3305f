/*
 * Shows the result dialog after an on-credit sale or installment payment, and lets the user
 * preview documents, print receipts, add delivery details or close the dialog. OnDialogOpened
 * fills all state from optional dialog parameters: the transaction, its invoices, one or more
 * receipt invoices, installment history and button flags. NavigatedFrom, set from those
 * parameters, chooses both the preview dialog and the receipt type sent for printing. Printing
 * happens by publishing a PrintReceiptSentEvent, previews and delivery entry open other dialogs,
 * and each user action also sends an App Center analytics event. Keyboard input comes through
 * KeyCommand or KeyDownEventCommand and reaches the same print and close handlers.
 */
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Prism dialog view model. Its commands read the state set in OnDialogOpened, so they act on
    /// whatever that method managed to load before any exception.
    /// </summary>
    public class TransactionSuccessSellOnCreditViewModel : BindableBase, IDialogAware
    {
        readonly IEventAggregator _ea;
        readonly IDialogService _dialogService;
        /// <summary>
        /// Created in the constructor rather than injected, and used only to load ShopSetting at
        /// the end of OnDialogOpened.
        /// </summary>
        readonly RealmManager _realmManager;
        /// <summary>
        /// Dialog host name passed to Utility.Instance.ShowAlertDialogAsync so error alerts show
        /// inside this dialog.
        /// </summary>
        private const string TRANSACTION_SUCCESS_SELL_ON_CREDIT_DIALOG_HOST = "TransactionSuccessSellOnCreditDialogHost";
        private readonly IShopsRepository _repository;
        public string Title { get => _title; set => SetProperty(ref _title, value); }
        string _title = "";
        string _description;
        public string Description { get => _description; set => SetProperty(ref _description, value); }
        private string _referenceId;
        public string ReferenceId { get => _referenceId; set => SetProperty(ref _referenceId, value); }
        double _paid;
        public double Paid { get => _paid; set => SetProperty(ref _paid, value); }
        private bool _isShowReceiptDeliveryButton;
        public bool isShowReceiptDeliveryButton { get => _isShowReceiptDeliveryButton; set => SetProperty(ref _isShowReceiptDeliveryButton, value); }
        private bool _isShowPreviewFirstButton;
        public bool isShowPreviewFirstButton { get => _isShowPreviewFirstButton; set => SetProperty(ref _isShowPreviewFirstButton, value); }
        private bool _isShowPreviewSecondButton;
        public bool isShowPreviewSecondButton { get => _isShowPreviewSecondButton; set => SetProperty(ref _isShowPreviewSecondButton, value); }
        private bool _isShowPrintReceiptButton;
        public bool isShowPrintReceiptButton { get => _isShowPrintReceiptButton; set => SetProperty(ref _isShowPrintReceiptButton, value); }
        private bool _isShowDeliveryButton;
        public bool isShowDeliveryButton { get => _isShowDeliveryButton; set => SetProperty(ref _isShowDeliveryButton, value); }
        private bool _isShowPrintReceiptReturnButton;
        public bool isShowPrintReceiptReturnButton { get => _isShowPrintReceiptReturnButton; set => SetProperty(ref _isShowPrintReceiptReturnButton, value); }
        private string _textPreviewFirstButton;
        public string TextPreviewFirstButton { get => _textPreviewFirstButton; set => SetProperty(ref _textPreviewFirstButton, value); }
        private string _textPreviewSecondButton;
        public string TextPreviewSecondButton { get => _textPreviewSecondButton; set => SetProperty(ref _textPreviewSecondButton, value); }
        private PreviewPageType _previewFirstButtonType;
        public PreviewPageType PreviewFirstButtonType { get => _previewFirstButtonType; set => SetProperty(ref _previewFirstButtonType, value); }
        private PreviewPageType _previewSecondButtonType;
        public PreviewPageType PreviewSecondButtonType { get => _previewSecondButtonType; set => SetProperty(ref _previewSecondButtonType, value); }
        private string _KeyCommand;
        public string KeyCommand
        {
            get => _KeyCommand; set
            {
                SetProperty(ref _KeyCommand, value);
                // A trailing whitespace character counts as Enter: for "abc " the last character
                // is a space, so a receipt prints; for an empty string lastKey is -1 and nothing
                // happens.
                int lastKey = value.Length - 1;
                if (lastKey >= 0)
                {
                    string lastKeyString = value.Substring(lastKey, 1);
                    bool isEnterKey = string.IsNullOrWhiteSpace(lastKeyString);
                    if (isEnterKey)
                    {
                        // Same rule as the Space key in KeyDownEventHandler: the sale receipt
                        // prints when its button is shown, otherwise the delivery receipt prints.
                        if (isShowPrintReceiptButton) OnClickPrintReceipt();
                        else OnPrintReceiptDelivery();
                    }
                }
            }
        }
        private Shop _shopSetting;
        public Shop ShopSetting { get => _shopSetting; set => SetProperty(ref _shopSetting, value); }
        private TransactionData _transaction;
        public TransactionData Transaction { get => _transaction; set => SetProperty(ref _transaction, value); }
        private TaxInvoiceUsingTransactionHistory _taxInvoice;
        public TaxInvoiceUsingTransactionHistory TaxInvoice { get => _taxInvoice; set => SetProperty(ref _taxInvoice, value); }
        private DeliveryInvoice _deliveryInvoice;
        public DeliveryInvoice DeliveryInvoice { get => _deliveryInvoice; set => SetProperty(ref _deliveryInvoice, value); }
        private ReceiptInvoice _receiptInvoice;
        public ReceiptInvoice ReceiptInvoice { get => _receiptInvoice; set => SetProperty(ref _receiptInvoice, value); }
        private string _navigatedFrom;
        public string NavigatedFrom { get => _navigatedFrom; set => SetProperty(ref _navigatedFrom, value); }

        private string _paymentTypeDescription;
        public string PaymentTypeDescription { get => _paymentTypeDescription; set => SetProperty(ref _paymentTypeDescription, value); }
        /// <summary>
        /// Installment history for the single-receipt case; the multiple-receipt case uses each
        /// receipt's installments_history instead.
        /// </summary>
        private List<Installment> _installmentsHistory;
        public List<Installment> InstallmentsHistory { get => _installmentsHistory; set => SetProperty(ref _installmentsHistory, value); }
        private List<SellOnCreditReceiptItem> _receiptItems;
        public List<SellOnCreditReceiptItem> ReceiptItems { get => _receiptItems; set => SetProperty(ref _receiptItems, value); }
        /// <summary>
        /// Set to true only when OnDialogOpened receives "ReceiptInvoices"; OnClickPrintReceipt
        /// then prints from ReceiptItems instead of ReceiptInvoice.
        /// </summary>
        private bool _isMultipleReceipts;
        public bool isMultipleReceipts { get => _isMultipleReceipts; set => SetProperty(ref _isMultipleReceipts, value); }
        /// <summary>
        /// Copied from Utility.Instance in OnDialogOpened; its EnterKeyAction decides what the
        /// Return key does.
        /// </summary>
        SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings { get => _solveNorettings; set => SetProperty(ref _solveNorettings, value); }
        /// <summary>
        /// Stays null when the transaction is not an installment sale or nothing is left to pay;
        /// see UpdateOutstandingText.
        /// </summary>
        private string _outstandingText;
        public string OutstandingText { get => _outstandingText; set => SetProperty(ref _outstandingText, value); }
        public DelegateCommand PreviewFirstCommand { get; private set; }
        public DelegateCommand PreviewSecondCommand { get; private set; }
        public DelegateCommand PrintReceiptCommand { get; private set; }
        public DelegateCommand PrintReceiptDeliveryCommand { get; private set; }
        public DelegateCommand PrintReceiptReturnCommand { get; private set; }
        public DelegateCommand AddDeliveryCommand { get; private set; }
        public DelegateCommand<SellOnCreditReceiptItem> PreviewReceiptItemCommand { get; private set; }
        public DelegateCommand<SellOnCreditReceiptItem> PrintReceiptItemCommand { get; private set; }
        public DelegateCommand<KeyEventArgs> KeyDownEventCommand { get; private set; }

        /// <summary>
        /// Only stores the services and wires the commands; all data arrives later through
        /// OnDialogOpened.
        /// </summary>
        public TransactionSuccessSellOnCreditViewModel(IEventAggregator ea, IDialogService dialogService, IShopsRepository repository)
        {
            _ea = ea;
            _dialogService = dialogService;
            _realmManager = new RealmManager();
            _repository = repository;

            PreviewFirstCommand = new DelegateCommand(OnPreviewFirst);
            PreviewSecondCommand = new DelegateCommand(OnPreviewSecond);
            PrintReceiptCommand = new DelegateCommand(OnClickPrintReceipt);
            PrintReceiptDeliveryCommand = new DelegateCommand(OnPrintReceiptDelivery);
            PrintReceiptReturnCommand = new DelegateCommand(OnPrintReceiptReturn);
            AddDeliveryCommand = new DelegateCommand(OnClickAddDelivery);
            PreviewReceiptItemCommand = new DelegateCommand<SellOnCreditReceiptItem>(OnPreviewReceiptItem);
            PrintReceiptItemCommand = new DelegateCommand<SellOnCreditReceiptItem>(OnPrintReceiptItem);
            KeyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler);
        }

        private void OnPreviewFirst()
        {
            // PreviewFirstButtonType is set from the "PreviewFirstButtonType" parameter and keeps
            // its default when that key is missing.
            ChooseShowPreviewPage(PreviewFirstButtonType);
            SendTrackAnlytics("PreviewFirst");
        }

        private void OnPreviewSecond()
        {
            ChooseShowPreviewPage(PreviewSecondButtonType);
            SendTrackAnlytics("PreviewSecond");
        }

        private void OnPreviewReceiptItem(SellOnCreditReceiptItem item)
        {
            // Swaps the item's receipt into ReceiptInvoice for the length of the call, because the
            // sell-on-credit preview reads ReceiptInvoice while it builds its parameters; the old
            // value is put back afterwards.
            var oldReceipt = ReceiptInvoice;
            ReceiptInvoice = item.Receipt;
            OnPreviewFirst();
            ReceiptInvoice = oldReceipt;
        }

        private void OnPrintReceiptItem(SellOnCreditReceiptItem item)
        {
            // The last installment entry of this receipt describes the payment that produced it.
            var installmentsHistory = item.Receipt.installments_history.ToList();
            var installmentHistory = installmentsHistory.LastOrDefault();
            // Segment, balance and change edits go to the object returned by ObjectCopier.Clone,
            // not to Transaction itself.
            var transaction = ObjectCopier.Clone(Transaction);
            // Segment fields are replaced only when the last installment carries its own
            // segment_detail_type; otherwise the transaction's segment data is left as it is.
            if(installmentHistory != null && installmentHistory.segment_detail_type != null)
            {
                transaction.segment_detail_type_list.Clear();
                transaction.segment_detail_type_list.Add(installmentHistory.segment_detail_type);
                transaction.segment_detail_type = installmentHistory.segment_detail_type;
                transaction.segment_type = installmentHistory.segment_type;
            }

            if(installmentHistory != null)
            {
                // Sets installment_balance by chaining Addition and Subtract over grand_total,
                // rounding_amount and the last installment's balance_owed.
                transaction.installment_balance = transaction.grand_total.Addition(transaction.rounding_amount).Subtract(installmentHistory.balance_owed).ToDouble();
            }

            // Change is printed only on the receipt for the final entry of ReceiptItems; every
            // earlier receipt is printed with change set to 0.
            if(item != ReceiptItems.Last())
            {
                transaction.change = 0;
            }
            SendPrintReceipt(transaction, item.Receipt, installmentsHistory);
        }

        private void OnClickPrintReceipt()
        {
            // With several receipts, Print and the keyboard shortcuts print only the last receipt
            // item; earlier items are printed through PrintReceiptItemCommand.
            if(isMultipleReceipts)
            {
                OnPrintReceiptItem(ReceiptItems.Last());
                return;
            }
            SendPrintReceipt(Transaction, ReceiptInvoice, InstallmentsHistory);
        }
        private void SendPrintReceipt(TransactionData transaction, ReceiptInvoice receiptInvoice, List<Installment> installmentsHistory)
        {
            // The on-credit receipt type is used only when the dialog was opened from
            // "SellOnCreditView"; any other value, including null, gives the plain receipt type.
            PrintReceiptType printReceiptType = (NavigatedFrom != null && NavigatedFrom.Equals("SellOnCreditView")) ? PrintReceiptType.ReceiptSellOnCredit : PrintReceiptType.Receipt;
            bool setting_shop_tax_inclusive = transaction.setting_shop_tax_inclusive;
            int roundingRule = transaction.order_price_rounding_rule;
            double roundingValue = transaction.order_price_rounding_rule_value;
            Member member = transaction.buyer_detail;
            // Order lines are passed to ShopHelper together with the transaction's rounding,
            // ceiling and tax-inclusive settings before the receipt is published.
            ShopHelper.Instance.HandleUpdateOrderListForReceipt(transaction.order_list, member, roundingRule, roundingValue, transaction.ceiling_status, setting_shop_tax_inclusive, transaction.order_discount_rounding_rule, transaction.order_discount_rounding_rule_value);

            // id takes the transaction code now, before any change to the code below, so for
            // on-credit receipts id keeps the transaction code while transaction.code becomes the
            // receipt code.
            var param = new PrintReceipt
            {
                id = transaction.code,
                transaction = transaction,
                type = printReceiptType,
                installmentsHistory = installmentsHistory,
                isForcePrint = true
            };

            // param.transaction is the object passed in, so this assignment also changes the
            // caller's transaction; on the single-receipt path that is Transaction itself.
            if(printReceiptType == PrintReceiptType.ReceiptSellOnCredit)
            {
                param.transaction.code = receiptInvoice.code;
            }
            _ea.GetEvent<Events.PrintReceiptSentEvent>().Publish(param);
            SendTrackAnlytics("PrintReceipt");
        }

        private void OnPrintReceiptDelivery()
        {
            // The delivery document's code is written onto the shared Transaction before the param
            // is built, so both id and transaction carry it, and later prints from this dialog see
            // this code too.
            Transaction.code = Transaction.reference_credit_delivery.code;
            var param = new PrintReceipt
            {
                id = Transaction.code,
                transaction = Transaction,
                type = PrintReceiptType.ReceiptDelivery
            };
            _ea.GetEvent<Events.PrintReceiptSentEvent>().Publish(param);
            SendTrackAnlytics("PrintReceiptDelivery");
        }

        private void OnPrintReceiptReturn()
        {
            SendTrackAnlytics("PrintReceiptReturn");
            // Closes the dialog with OK and an empty parameter set, after the analytics event is
            // sent.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters()));
        }

        private void OnClickAddDelivery()
        {
            var parameters = new DialogParameters();
            parameters.Add("Transaction", Transaction);
            // DeliveryView gets the current Transaction; the result is checked only when it comes
            // back with OK.
            _dialogService.ShowDialogSafe("DeliveryView", parameters, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    TransactionData transactionData = r.Parameters.GetValue<TransactionData>("Transaction");
                    // The add-delivery button stays visible only while the returned transaction
                    // still has no shipping_information.
                    isShowDeliveryButton = transactionData.shipping_information == null;
                    SendTrackAnlytics("AddDelivery");
                }
            });
        }

        private void ChooseShowPreviewPage(PreviewPageType previewPageType)
        {
            // Only "ShopTabsView" and "SellOnCreditView" open a preview; any other value opens
            // nothing, although the calling handler still sends its analytics event.
            if (NavigatedFrom.Equals("ShopTabsView"))
            {
                ShowPreviewPageForShopView(previewPageType);
            }
            else if (NavigatedFrom.Equals("SellOnCreditView"))
            {
                ShowPreviewPageForSellOnCreditView(previewPageType);
            }
        }

        private void ShowPreviewPageForShopView(PreviewPageType previewPageType)
        {
            TitleData titleOnBill;
            string jsonTransactionEncrypt;
            string referenceInvoice = "";
            // Three cases: VAT-registered with merged bills picks the document by previewPageType,
            // VAT-registered without merging always shows the tax invoice, and non-registered
            // shops always show the delivery invoice.
            if (ShopSetting.register_vat)
            {
                if (ShopSetting.merge_bill)
                {
                    titleOnBill = GetTitlePreviewPage(previewPageType);
                    jsonTransactionEncrypt = previewPageType == PreviewPageType.TaxInvoice
                        ? JsonConvert.SerializeObject(TaxInvoice)
                        : JsonConvert.SerializeObject(DeliveryInvoice);
                    // A delivery preview in merged mode refers back to the tax invoice code; the
                    // tax invoice preview itself has no reference.
                    referenceInvoice = previewPageType == PreviewPageType.TaxInvoice ? "" : TaxInvoice.code;
                }
                else
                {
                    // The tax invoice is shown whatever previewPageType was requested, under a
                    // combined tax invoice / delivery order / debit note title.
                    jsonTransactionEncrypt = JsonConvert.SerializeObject(TaxInvoice);
                    titleOnBill = new TitleData
                    {
                        title_th = "ใบกำกับภาษี/ใบส่งของ/ใบแจ้งหนี้",
                        title_en = "TAX INVOICE/DELIVERY ORDER/DEBIT NOTE"
                    };
                }
            }
            else
            {
                // Without VAT registration there is no tax invoice, so the delivery invoice is
                // shown with the title for the requested type.
                titleOnBill = GetTitlePreviewPage(previewPageType);
                jsonTransactionEncrypt = JsonConvert.SerializeObject(DeliveryInvoice);
                referenceInvoice = "";
            }

            var parameters = new DialogParameters();
            parameters.Add("PreviewPageType", (int)previewPageType);
            parameters.Add("TitleOnBill", titleOnBill);
            parameters.Add("DataOnBill", jsonTransactionEncrypt);
            parameters.Add("TransactionDataOnBill", Transaction);
            parameters.Add("BillReference", referenceInvoice);
            // ReferenceId is added only when a tax invoice code exists and the preview is not the
            // tax invoice itself.
            if (TaxInvoice?.code != null && previewPageType != PreviewPageType.TaxInvoice)
            {
                parameters.Add("ReferenceId", TaxInvoice.code);
            }
            // ReferenceType and BillType are sent as fixed values; the result callback ignores the
            // outcome.
            parameters.Add("ReferenceType", "1");
            parameters.Add("BillType", "");
            _dialogService.ShowDialogSafe("PreviewPageView", parameters, r =>
            {
            });
        }

        private void ShowPreviewPageForSellOnCreditView(PreviewPageType previewPageType)
        {
            TitleData titleOnBill = GetTitlePreviewPage(previewPageType);
            string jsonTransactionEncrypt;
            string referenceInvoice = "";
            // A receipt preview shows ReceiptInvoice; every other type shows TaxInvoice.
            jsonTransactionEncrypt = previewPageType == PreviewPageType.Receipt
                        ? JsonConvert.SerializeObject(ReceiptInvoice)
                        : JsonConvert.SerializeObject(TaxInvoice);

            var parameters = new DialogParameters();
            // if use multiple channel then force multiple pay
            parameters.Add("PreviewPageType", (int)(Transaction.multi_channel_payment ? PreviewPageType.MultiplePay : previewPageType));
            parameters.Add("TitleOnBill", titleOnBill);
            parameters.Add("DataOnBill", jsonTransactionEncrypt);
            parameters.Add("ReceiptInvoice", ReceiptInvoice);
            // The transaction sent along comes from the same document that was serialized above,
            // so it matches the data on the bill.
            if (previewPageType == PreviewPageType.Receipt)
            {
                parameters.Add("TransactionDataOnBill", ReceiptInvoice.transaction);
            }
            else
            {
                parameters.Add("TransactionDataOnBill", TaxInvoice.transaction);
            }
            // BillReference is always empty here; the link to the original sale goes through
            // ReferenceId instead.
            parameters.Add("BillReference", referenceInvoice);
            parameters.Add("ReferenceType", "1");
            parameters.Add("ReferenceId", ReferenceId);
            parameters.Add("BillType", "");
            _dialogService.ShowDialogSafe("PreviewPageSellOnCreditView", parameters, r =>
            {
            });
        }

        /// <summary>
        /// Maps a preview type to its Thai and English document titles.
        /// </summary>
        private TitleData GetTitlePreviewPage(PreviewPageType previewType)
        {
            if (previewType == PreviewPageType.TaxInvoice)
            {
                return new TitleData { title_th = "ใบกำกับภาษี", title_en = "TAX INVOICE" };
            }
            else if (previewType == PreviewPageType.Delivery)
            {
                return new TitleData { title_th = "ใบส่งของ/ใบแจ้งหนี้", title_en = "DELIVERY ORDER/DEBIT NOTE" };
            }
            else if (previewType == PreviewPageType.Receipt)
            {
                return new TitleData { title_th = "ใบเสร็จรับเงิน", title_en = "RECEIPT" };
            }
            // Any other type, for example MultiplePay, gets empty titles.
            return new TitleData { title_th = "", title_en = "" };
        }

        private void OnCloseDialog()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }

        private void KeyDownEventHandler(KeyEventArgs e)
        {
            // Escape closes without printing; Space prints without closing; Return behaves as set
            // by SolveNorettings.
            if (e.Key == Key.Escape)
            {
                OnCloseDialog();
            }
            else if (e.Key == Key.Space)
            {
                if (isShowPrintReceiptButton) OnClickPrintReceipt();
                else OnPrintReceiptDelivery();
            }
            else if (e.Key == Key.Return)
            {
                // SolveNorettings is set in OnDialogOpened, so this expects the dialog to have
                // been opened first.
                var enterKeyAction = SolveNorettings.EnterKeyAction;
                if (enterKeyAction == (int)EnterKeyActionType.PrintAndClose)
                {
                    // Printing is triggered before the close request, so the print event is
                    // published while this dialog is still open.
                    if (isShowPrintReceiptButton) OnClickPrintReceipt();
                    else OnPrintReceiptDelivery();
                    OnCloseDialog();
                }
                else
                {
                    // Any EnterKeyAction other than PrintAndClose just closes the dialog.
                    OnCloseDialog();
                }
            }
        }

        /// <summary>
        /// async void, so callers do not wait; any exception from showing the alert is swallowed.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "", TRANSACTION_SUCCESS_SELL_ON_CREDIT_DIALOG_HOST, null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Every action is logged under the same event name and told apart only by the EventAction
        /// trait.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            var traits = new Dictionary<string, string> {
                { "EventAction", eventAction }
            };
            Analytics.TrackEvent("TransactionSuccessSellOnCreditView", traits);
        }

        /// <summary>
        /// Sent once per successful OnDialogOpened, after all parameters and the shop setting are
        /// loaded.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            var traits = new Dictionary<string, string> {
                { "EventAction", "Navigate" }
            };
            Analytics.TrackEvent("TransactionSuccessSellOnCreditView", traits);
        }

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Every key is optional; a missing key leaves its property at the current value. A failure
        /// at any step skips the rest, including ShopSetting and the navigate analytics event.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");
            try
            {
                if (parameters.ContainsKey("Title"))
                {
                    Title = parameters.GetValue<string>("Title");
                }
                // Read on every open, so later changes to the global settings apply the next time
                // the dialog opens.
                SolveNorettings = Utility.Instance.SolveNorettings;
                if (parameters.ContainsKey("Description"))
                {
                    Description = parameters.GetValue<string>("Description");
                }
                if (parameters.ContainsKey("ShowPrintReceiptDeliveryButton"))
                {
                    isShowReceiptDeliveryButton = parameters.GetValue<bool>("ShowPrintReceiptDeliveryButton");
                }
                if (parameters.ContainsKey("ShowPreviewFirstButton"))
                {
                    isShowPreviewFirstButton = parameters.GetValue<bool>("ShowPreviewFirstButton");
                }
                if (parameters.ContainsKey("ShowPreviewSecondButton"))
                {
                    isShowPreviewSecondButton = parameters.GetValue<bool>("ShowPreviewSecondButton");
                }
                if (parameters.ContainsKey("ShowPrintReceiptButton"))
                {
                    isShowPrintReceiptButton = parameters.GetValue<bool>("ShowPrintReceiptButton");
                }
                if (parameters.ContainsKey("ShowDeliveryButton"))
                {
                    isShowDeliveryButton = parameters.GetValue<bool>("ShowDeliveryButton");
                }
                if (parameters.ContainsKey("ShowPrintReceiptReturnButton"))
                {
                    isShowPrintReceiptReturnButton = parameters.GetValue<bool>("ShowPrintReceiptReturnButton");
                }
                if (parameters.ContainsKey("TextPreviewFirstButton"))
                {
                    TextPreviewFirstButton = parameters.GetValue<string>("TextPreviewFirstButton");
                }
                if (parameters.ContainsKey("TextPreviewSecondButton"))
                {
                    TextPreviewSecondButton = parameters.GetValue<string>("TextPreviewSecondButton");
                }
                if (parameters.ContainsKey("PreviewFirstButtonType"))
                {
                    PreviewFirstButtonType = parameters.GetValue<PreviewPageType>("PreviewFirstButtonType");
                }
                if (parameters.ContainsKey("PreviewSecondButtonType"))
                {
                    PreviewSecondButtonType = parameters.GetValue<PreviewPageType>("PreviewSecondButtonType");
                }
                if (parameters.ContainsKey("NavigatedFrom"))
                {
                    NavigatedFrom = parameters.GetValue<string>("NavigatedFrom");
                }
                // Transaction is read before "ReceiptInvoices" so that UpdateOutstandingText below
                // can use it; if this key is missing, OutstandingText is left unset.
                if (parameters.ContainsKey("TransactionDataOnBill"))
                {
                    Transaction = parameters.GetValue<TransactionData>("TransactionDataOnBill");
                }
                if (parameters.ContainsKey("TaxInvoice"))
                {
                    TaxInvoice = parameters.GetValue<TaxInvoiceUsingTransactionHistory>("TaxInvoice");
                }
                if (parameters.ContainsKey("DeliveryInvoice"))
                {
                    DeliveryInvoice = parameters.GetValue<DeliveryInvoice>("DeliveryInvoice");
                }
                if (parameters.ContainsKey("ReceiptInvoice"))
                {
                    ReceiptInvoice = parameters.GetValue<ReceiptInvoice>("ReceiptInvoice");
                }

                // Each receipt becomes a list item whose Note comes from its last installment
                // entry, or null when it has none.
                if (parameters.ContainsKey("ReceiptInvoices"))
                {
                    ReceiptItems = parameters.GetValue<List<ReceiptInvoice>>("ReceiptInvoices").Select(receipt => new SellOnCreditReceiptItem
                    {
                        Receipt = receipt,
                        Note = receipt.installments_history.LastOrDefault()?.note
                    }).ToList();
                    isMultipleReceipts = true;
                    // Needs Transaction to be set already, which the order of the checks above
                    // provides.
                    UpdateOutstandingText();
                }
                if (parameters.ContainsKey("ReferenceId"))
                {
                    ReferenceId = parameters.GetValue<string>("ReferenceId");
                }
                if (parameters.ContainsKey("installments_history"))
                {
                    InstallmentsHistory = parameters.GetValue<List<Installment>>("installments_history");
                }

                // Paid and the payment type text both come from the one segment detail for this
                // payment.
                if (parameters.ContainsKey("SegmentDetail"))
                {
                    SegmentDetail segmentDetail = parameters.GetValue<SegmentDetail>("SegmentDetail");
                    Paid = segmentDetail.price;
                    UpdatePaymentTypeDescription(segmentDetail.pay_type);
                }

                // Loaded after the parameters, so a parameter error leaves ShopSetting unset and
                // the shop-view preview cannot read it.
                ShopSetting = _realmManager.GetShopSetting();
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                // Waits 300 ms before showing the alert, then shows the exception message under a
                // translated error title.
                await Task.Delay(300);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }

        private void UpdateOutstandingText()
        {
            // With no transaction the previous OutstandingText is kept unchanged.
            if (Transaction == null)
                return;

            if (!Transaction.installment_status)
            {
                OutstandingText = null;
                return;
            }

            // Outstanding amount is grand_total plus rounding_amount minus installment_balance,
            // rounded to 2 places with midpoints away from zero; for 1000 + 0.25 - 600 it is
            // 400.25.
            double outStanding = Math.Round(Transaction.grand_total + Transaction.rounding_amount - Transaction.installment_balance, 2, MidpointRounding.AwayFromZero);
            // Text appears only for a positive amount; a fully paid or overpaid transaction gives
            // null, so nothing is shown.
            OutstandingText = outStanding > 0 ? "Outstanding".Translate() + " " + Utility.Instance.DisplayCurrencyType(outStanding, DisplayCurrencyType.symbol) + " บาท" : null;
        }

        private void UpdatePaymentTypeDescription(int type)
        {
            PaymentTypeDescription = GetPaymentTypeText(type);
        }

        /// <summary>
        /// Turns a pay_type number into display text for PaymentTypeDescription.
        /// </summary>
        private static string GetPaymentTypeText(int type)
        {
            switch (type)
            {
                // 0 is handled as its own case; because C# rejects duplicate case labels, none of
                // the PaymentMethodType members listed below can also equal 0.
                case 0:
                    {
                        return "ขายเชื่อ";
                    }
                case (int)PaymentMethodType.cash:
                    {
                        return "เงินสด";
                    }
                case (int)PaymentMethodType.credit:
                    {
                        return "เครดิต";
                    }
                case (int)PaymentMethodType.transfer:
                    {
                        return "โอน";
                    }
                case (int)PaymentMethodType.qr:
                    {
                        return "คิวอาร์ (พร้อมเพย์)";
                    }
                case (int)PaymentMethodType.debit:
                    {
                        return "เดบิต";
                    }
                case (int)PaymentMethodType.deposits:
                    {
                        return "ออนไลน์";
                    }
                case (int)PaymentMethodType.delivery:
                    {
                        return "เดลิเวอรี่";
                    }
                case (int)PaymentMethodType.shopee:
                    {
                        return "Shopee";
                    }
                case (int)PaymentMethodType.lazada:
                    {
                        return "Lazada";
                    }
                case (int)PaymentMethodType.tiktok:
                    {
                        return "TikTok";
                    }
                case (int)PaymentMethodType.edc:
                    {
                        return "EDC";
                    }
                case (int)PaymentMethodType.qr_kbank:
                    {
                        return "คิวอาร์ (กสิกร)";
                    }
                case (int)PaymentMethodType.paybeam:
                    {
                        // The only label here that goes through translation; the rest are fixed
                        // strings.
                        return "PayQRBeam".Translate();
                    }
                case (int)PaymentMethodType.quentron:
                    {
                        return "Tap to Pay";
                    }
                // Any unknown pay_type shows "-".
                default:
                    {
                        return "-";
                    }
            }
        }
    }
}
