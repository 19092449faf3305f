/*
 * Backs a Prism dialog that previews a past transaction as a receipt and can print it.
 * OnDialogOpened reads the dialog parameters and calls LoadData. LoadData picks the default
 * printer and the template, builds the barcode and QR images, then calls SetReceiptData for the
 * money figures and SetupReceipt for widths and font sizes, all of which the bound receipt view
 * reads. Printing either publishes a PrintReceipt that was passed in, or renders the view's
 * RootReceipt element and sends it to a thermal printer over USB or the network, or to a page
 * printer through a PrintDialog. While isLoading is set, the Enter key is ignored and a passed-in
 * receipt is not sent.
 */
using Microsoft.AppCenter.Analytics;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZXing;

namespace solbeto.ViewModels
{
    
    public class TransactionHistoryViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Name of the dialog host that ShowAlertDialog passes along, so error alerts open inside
        /// this dialog and not in another host.
        /// </summary>
        private const string TRANSACTION_HISTORY_DIALOG_HOST = "TransactionHistoryDialogHost";
        
        /// <summary>
        /// Used to publish PrintReceiptSentEvent for a passed-in receipt, and handed to the printer
        /// error handler so its retry flow can raise events.
        /// </summary>
        private readonly IEventAggregator _ea;

        /// <summary>
        /// Only used to fetch installment records when the transaction is marked as paid in
        /// installments.
        /// </summary>
        private readonly IShopsRepository _repository;

        /// <summary>
        /// Receipt passed in as "ManualPrintReceipt". When it is set, OnPrintReport publishes it
        /// instead of rendering the view, and PrintAuto is not started.
        /// </summary>
        private PrintReceipt _manualPrintReceipt;

        /// <summary>
        /// Guards the passed-in receipt path so that repeated Enter presses or clicks publish it
        /// only once. It is cleared when the dialog opens and when publishing throws.
        /// </summary>
        private bool _manualPrintRequested;

        /// <summary>
        /// True only when a passed-in receipt exists and the "IsSelectedPaymentReceipt" parameter
        /// is true. It lets that receipt override the code, barcode, installment data and date
        /// shown.
        /// </summary>
        private bool _isSelectedPaymentReceipt;

        private string _manualReceiptCode;

        /// <summary>
        /// Code of the passed-in receipt's transaction, or null when that receipt does not override
        /// the preview.
        /// </summary>
        public string ManualReceiptCode
        {
            get => _manualReceiptCode;
            set => SetProperty(ref _manualReceiptCode, value);
        }

        #region Properties
        /// <summary>
        /// Drives the one-second delayed HideLoading after LoadData, so the spinner stays up while
        /// the view lays out the receipt.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer loadingDT = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// Holds the pending print so rapid calls to OnPrintReport go through its Debounce with a
        /// 300 ms interval.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer printReportDT = new System.Windows.Threading.DispatcherTimer();

        private string _title = "";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private bool _isLoading;
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        private HistoryReceiptTemplateView _historyReceiptTemplateView;
        /// <summary>
        /// Receipt view that OnPrintReport searches for the "RootReceipt" element to render. It has
        /// to be assigned before printing, or FindName throws and the print ends in the catch
        /// block.
        /// </summary>
        public HistoryReceiptTemplateView _HistoryReceiptTemplateView
        {
            get { return _historyReceiptTemplateView; }
            set { SetProperty(ref _historyReceiptTemplateView, value); }
        }

        private TransactionHistory _transactionHistory;
        public TransactionHistory TransactionHistory
        {
            get { return _transactionHistory; }
            set { SetProperty(ref _transactionHistory, value); }
        }

        private int _calculateVersionCode;
        /// <summary>
        /// Copied from the transaction's version_code. Values of 2 or more make SetReceiptData sum
        /// the order lines for Total; lower values derive Total from stored totals.
        /// </summary>
        public int CalculateVersionCode
        {
            get { return _calculateVersionCode; }
            set { SetProperty(ref _calculateVersionCode, value); }
        }

        private string _foodDeliveryNumber;
        public string FoodDeliveryNumber
        {
            get { return _foodDeliveryNumber; }
            set { SetProperty(ref _foodDeliveryNumber, value); }
        }

        private string _etaxCode;
        public string ETaxCode
        {
            get { return _etaxCode; }
            set { SetProperty(ref _etaxCode, value); }
        }

        private int _barcodeHeight;
        /// <summary>
        /// Display height computed from ScaleBarcodeInReceipt times 100. The generated barcode
        /// bitmap itself is always 200 by 50.
        /// </summary>
        public int BarcodeHeight
        {
            get { return _barcodeHeight; }
            set { SetProperty(ref _barcodeHeight, value); }
        }

        private int _qRcodeheight;
        /// <summary>
        /// Display height computed from ScaleBarcodeInReceipt times 200. The generated QR bitmaps
        /// are always 200 by 200.
        /// </summary>
        public int QRcodeHeight
        {
            get { return _qRcodeheight; }
            set { SetProperty(ref _qRcodeheight, value); }
        }

        

        private Member _memberData;
        public Member MemberData
        {
            get { return _memberData; }
            set { SetProperty(ref _memberData, value); }
        }

        private Staff _staffData;
        public Staff StaffData
        {
            get { return _staffData; }
            set { SetProperty(ref _staffData, value); }
        }

        private CashRegister _selectedCashRegister;
        public CashRegister SelectedCashRegister
        {
            get { return _selectedCashRegister; }
            set { SetProperty(ref _selectedCashRegister, value); }
        }


        private double _total;
        public double Total
        {
            get { return _total; }
            set { SetProperty(ref _total, value); }
        }

        private double _discount;
        public double Discount
        {
            get { return _discount; }
            set { SetProperty(ref _discount, value); }
        }

        private BitmapImage _footerQRCodeImage;
        public BitmapImage FooterQRCodeImage
        {
            get { return _footerQRCodeImage; }
            set { SetProperty(ref _footerQRCodeImage, value); }
        }

        private List<Order> _historyOrderList;
        /// <summary>
        /// Order lines shown on the receipt. This is either the transaction's own list or a
        /// filtered copy built by OnToggleHideZeroPriceOrders.
        /// </summary>
        public List<Order> HistoryOrderList
        {
            get { return _historyOrderList; }
            set { SetProperty(ref _historyOrderList, value); }
        }

        private List<Promotion> _historyPromotionList;
        /// <summary>
        /// Promotions shown on the receipt, filtered in step with HistoryOrderList.
        /// </summary>
        public List<Promotion> HistoryPromotionList
        {
            get { return _historyPromotionList; }
            set { SetProperty(ref _historyPromotionList, value); }
        }

        private BitmapImage _transactionBarCodeImage;
        public BitmapImage TransactionBarCodeImage
        {
            get { return _transactionBarCodeImage; }
            set { SetProperty(ref _transactionBarCodeImage, value); }
        }

        private BitmapImage _etaxQRCodeImage;
        public BitmapImage ETaxQRCodeImage
        {
            get { return _etaxQRCodeImage; }
            set { SetProperty(ref _etaxQRCodeImage, value); }
        }
        private double _discountByPoints;
        public double DiscountByPoints
        {
            get { return _discountByPoints; }
            set { SetProperty(ref _discountByPoints, value); }
        }
        private double _discountByBill;
        public double DiscountByBill
        {
            get { return _discountByBill; }
            set { SetProperty(ref _discountByBill, value); }
        }

        private double _serviceChargeRate;
        public double ServiceChargeRate
        {
            get { return _serviceChargeRate; }
            set { SetProperty(ref _serviceChargeRate, value); }
        }

        private double _vatPercentDisplay;
        public double VatPercentDisplay
        {
            get { return _vatPercentDisplay; }
            set { SetProperty(ref _vatPercentDisplay, value); }
        }

        private double _subTotalExcludeVatValue;
        public double SubTotalExcludeVatValue
        {
            get { return _subTotalExcludeVatValue; }
            set { SetProperty(ref _subTotalExcludeVatValue, value); }
        }

        private double _grandTotalBeforeTax;
        public double GrandTotalBeforeTax
        {
            get { return _grandTotalBeforeTax; }
            set { SetProperty(ref _grandTotalBeforeTax, value); }
        }

        private double _subTotalAll;
        /// <summary>
        /// With vat_layout 2 this is sub_total_exclude_vat plus sub_total; otherwise it is
        /// grand_total.
        /// </summary>
        public double SubTotalAll
        {
            get { return _subTotalAll; }
            set { SetProperty(ref _subTotalAll, value); }
        }

        private double _taxVat;
        public double TaxVat
        {
            get { return _taxVat; }
            set { SetProperty(ref _taxVat, value); }
        }

       
        private double _serviceChargeValue;
        public double ServiceChargeValue
        {
            get { return _serviceChargeValue; }
            set { SetProperty(ref _serviceChargeValue, value); }
        }

        private double _roundingAmount;
        public double RoundingAmount
        {
            get { return _roundingAmount; }
            set { SetProperty(ref _roundingAmount, value); }
        }





        private double _granTotal;
        public double GrandTotal
        {
            get { return _granTotal; }
            set { SetProperty(ref _granTotal, value); }
        }

        private double _paid;
        public double Paid
        {
            get { return _paid; }
            set { SetProperty(ref _paid, value); }
        }

        private double _change;
        public double Change
        {
            get { return _change; }
            set { SetProperty(ref _change, value); }
        }

        private bool _isShowPricePerUnit;
        /// <summary>
        /// Turned on only when some order has a stock other than 1 and the selected printer enables
        /// price per unit. Otherwise a unit price would just repeat the line total.
        /// </summary>
        public bool isShowPricePerUnit
        {
            get { return _isShowPricePerUnit; }
            set { SetProperty(ref _isShowPricePerUnit, value); }
        }

        private double _stockOrderMax;
        /// <summary>
        /// Largest stock value among the order lines, set in LoadData.
        /// </summary>
        public double StockOrderMax
        {
            get { return _stockOrderMax; }
            set { SetProperty(ref _stockOrderMax, value); }
        }

        private string _fullNameMember;
        public string FullNameMember
        {
            get { return _fullNameMember; }
            set { SetProperty(ref _fullNameMember, value); }
        }

        private string _fullNameStaff;
        public string FullNameStaff
        {
            get { return _fullNameStaff; }
            set { SetProperty(ref _fullNameStaff, value); }
        }

        private int _paymentType;
        public int PaymentType
        {
            get { return _paymentType; }
            set { SetProperty(ref _paymentType, value); }
        }

        private string _paymentTypeName;
        public string PaymentTypeName
        {
            get { return _paymentTypeName; }
            set { SetProperty(ref _paymentTypeName, value); }
        }

        private InstallmentData _installmentReceipt;
        public InstallmentData InstallmentReceipt
        {
            get { return _installmentReceipt; }
            set { SetProperty(ref _installmentReceipt, value); }
        }

        private string _cashRegisterName;
        public string CashRegisterName
        {
            get { return _cashRegisterName; }
            set { SetProperty(ref _cashRegisterName, value); }
        }

        private string _code;
        public string Code
        {
            get { return _code; }
            set { SetProperty(ref _code, value); }
        }

        
        private bool _isShowProductCode;
        public bool isShowProductCode
        {
            get { return _isShowProductCode; }
            set { SetProperty(ref _isShowProductCode, value); }
        }

        private bool _isShowCopiedText;
        public bool isShowCopiedText
        {
            get { return _isShowCopiedText; }
            set { SetProperty(ref _isShowCopiedText, value); }
        }
        private bool _isShowNumberCopiedText;
        public bool isShowNumberCopiedText
        {
            get { return _isShowNumberCopiedText; }
            set { SetProperty(ref _isShowNumberCopiedText, value); }
        }

        private int _printCounter;
        public int PrintCounter
        {
            get { return _printCounter; }
            set { SetProperty(ref _printCounter, value); }
        }

        private int _receiptWidth = 360;
        /// <summary>
        /// Receipt width in device-independent units. The default of 360 matches the narrow thermal
        /// layout that SetupReceipt picks when PrintWidth is 0.
        /// </summary>
        public int ReceiptWidth
        {
            get { return _receiptWidth; }
            set { SetProperty(ref _receiptWidth, value); }
        }
        private double _receiptFontSize = 19;
        /// <summary>
        /// Base font size. SetupReceipt resets it for the printer class and width, then multiplies
        /// it by FontSizeScale.
        /// </summary>
        public double ReceiptFontSize
        {
            get { return _receiptFontSize; }
            set { SetProperty(ref _receiptFontSize, value); }
        }
        private double _receiptSummaryFontSize = 25;
        public double ReceiptSummaryFontSize
        {
            get { return _receiptSummaryFontSize; }
            set { SetProperty(ref _receiptSummaryFontSize, value); }
        }
        private double _headerImageSize;
        public double HeaderImageSize
        {
            get { return _headerImageSize; }
            set { SetProperty(ref _headerImageSize, value); }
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

        private string _fontWeight;
        public string FontWeight
        {
            get { return _fontWeight; }
            set { SetProperty(ref _fontWeight, value); }
        }

        private double _previewHeaderFontSize = Math.Max(1, 19);
        /// <summary>
        /// Preview sizes are clamped to at least 1, so a large negative printer offset cannot
        /// produce a zero or negative font size in the on-screen preview.
        /// </summary>
        public double PreviewHeaderFontSize
        {
            get { return _previewHeaderFontSize; }
            set { SetProperty(ref _previewHeaderFontSize, value); }
        }

        private double _previewHeaderImageSize;
        public double PreviewHeaderImageSize
        {
            get { return _previewHeaderImageSize; }
            set { SetProperty(ref _previewHeaderImageSize, value); }
        }

        private double _previewSubHeaderFontSize = Math.Max(1, 19);
        public double PreviewSubHeaderFontSize
        {
            get { return _previewSubHeaderFontSize; }
            set { SetProperty(ref _previewSubHeaderFontSize, value); }
        }

        private double _previewOrderFontSize = Math.Max(1, 19);
        public double PreviewOrderFontSize
        {
            get { return _previewOrderFontSize; }
            set { SetProperty(ref _previewOrderFontSize, value); }
        }

        private double _previewSummaryFontSize = Math.Max(1, 19);
        public double PreviewSummaryFontSize
        {
            get { return _previewSummaryFontSize; }
            set { SetProperty(ref _previewSummaryFontSize, value); }
        }

        private double _previewGrandTotalFontSize = Math.Max(1, 19);
        public double PreviewGrandTotalFontSize
        {
            get { return _previewGrandTotalFontSize; }
            set { SetProperty(ref _previewGrandTotalFontSize, value); }
        }

        private double _previewFooterFontSize = Math.Max(1, 19);
        public double PreviewFooterFontSize
        {
            get { return _previewFooterFontSize; }
            set { SetProperty(ref _previewFooterFontSize, value); }
        }
        

        private double _headerFontSize = 19;
        public double HeaderFontSize
        {
            get { return _headerFontSize; }
            set { SetProperty(ref _headerFontSize, value); }
        }

        private double _subHeaderFontSize = 19;
        public double SubHeaderFontSize
        {
            get { return _subHeaderFontSize; }
            set { SetProperty(ref _subHeaderFontSize, value); }
        }

        private double _orderFontSize = 19;
        public double OrderFontSize
        {
            get { return _orderFontSize; }
            set { SetProperty(ref _orderFontSize, value); }
        }

        private double _summaryFontSize = 19;
        public double SummaryFontSize
        {
            get { return _summaryFontSize; }
            set { SetProperty(ref _summaryFontSize, value); }
        }

        private double _grandTotalFontSize = 25;
        public double GrandTotalFontSize
        {
            get { return _grandTotalFontSize; }
            set { SetProperty(ref _grandTotalFontSize, value); }
        }

        private double _footerFontSize = 19;
        public double FooterFontSize
        {
            get { return _footerFontSize; }
            set { SetProperty(ref _footerFontSize, value); }
        }

        private string _receiptSize;
        public string ReceiptSize
        {
            get { return _receiptSize; }
            set { SetProperty(ref _receiptSize, value); }
        }

        private string _toppingLayout;
        public string ToppingLayout
        {
            get { return _toppingLayout; }
            set { SetProperty(ref _toppingLayout, value); }
        }

        private int _vatLayout;
        public int VatLayout
        {
            get { return _vatLayout; }
            set { SetProperty(ref _vatLayout, value); }
        }

        private double _receiptWidthStock = 33;
        /// <summary>
        /// Width value SetupReceipt chooses per printer class and paper width (33, 58, 16 or 21),
        /// then scales by FontSizeScale.
        /// </summary>
        public double ReceiptWidthStock
        {
            get { return _receiptWidthStock; }
            set { SetProperty(ref _receiptWidthStock, value); }
        }

        private bool _isShowReceiptDateTime;
        public bool isShowReceiptDateTime
        {
            get { return _isShowReceiptDateTime; }
            set { SetProperty(ref _isShowReceiptDateTime, value); }
        }

        private string _receiptDateTime;
        public string ReceiptDateTime
        {
            get { return _receiptDateTime; }
            set { SetProperty(ref _receiptDateTime, value); }
        }

        private int _whiteSpaceFooterReceipt;
        public int WhiteSpaceFooterReceipt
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

        private bool _isEnableNameMultipleLine;
        public bool isEnableNameMultipleLine
        {
            get { return _isEnableNameMultipleLine; }
            set { SetProperty(ref _isEnableNameMultipleLine, value); }
        }

        private bool _isShowAbbreviateMemberName;
        public bool isShowAbbreviateMemberName
        {
            get { return _isShowAbbreviateMemberName; }
            set { SetProperty(ref _isShowAbbreviateMemberName, value); }
        }

        private Shop _shopSetting;
        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }

        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        private Printer _selectedPrinter;
        public Printer SelectedPrinter
        {
            get { return _selectedPrinter; }
            set { SetProperty(ref _selectedPrinter, value); }
        }

        private bool _hideZeroPriceOrders;
        /// <summary>
        /// Set when zero-price orders and zero-discount promotions are hidden from the receipt;
        /// flipped by ToggleHideZeroPriceOrdersCommand.
        /// </summary>
        public bool hideZeroPriceOrders
        {
            get { return _hideZeroPriceOrders; }
            set { SetProperty(ref _hideZeroPriceOrders, value); }
        }

        #endregion

        #region Commands
        private DelegateCommand _printReportCommand;
        /// <summary>
        /// Commands are created lazily on first access and cached, so bindings always get the same
        /// instance.
        /// </summary>
        public DelegateCommand PrintReportCommand => _printReportCommand ?? (_printReportCommand = new DelegateCommand(OnPrintReport));

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));

        private DelegateCommand _toggleHideZeroPriceOrdersCommand;
        public DelegateCommand ToggleHideZeroPriceOrdersCommand => _toggleHideZeroPriceOrdersCommand ?? (_toggleHideZeroPriceOrdersCommand = new DelegateCommand(OnToggleHideZeroPriceOrders));

        private DelegateCommand _toggleShowReceiptDateTimeCommand;
        public DelegateCommand ToggleShowReceiptDateTimeCommand => _toggleShowReceiptDateTimeCommand ?? (_toggleShowReceiptDateTimeCommand = new DelegateCommand(OnToggleShowReceiptDateTime));

        private DelegateCommand<KeyEventArgs> _keyDownEventCommand;
        /// <summary>
        /// Receives key events from the view: Escape closes the dialog and Enter prints.
        /// </summary>
        public DelegateCommand<KeyEventArgs> KeyDownEventCommand => _keyDownEventCommand ?? (_keyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler));

        #endregion


        public TransactionHistoryViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;
        }

        /// <summary>
        /// Raising isLoading blocks the Enter key and the passed-in receipt print until HideLoading
        /// runs.
        /// </summary>
        private void ShowLoading()
        {
            isLoading = true;

        }

        private void HideLoading()
        {
            isLoading = false;
        }

        /// <summary>
        /// Reads the selected printer's layout settings into the bound properties. It needs
        /// SelectedPrinter to be non-null, which LoadData ensures by falling back to a new Printer.
        /// The printer's font sizes are offsets added to a base that depends on printer class and
        /// paper width.
        /// </summary>
        private void SetupReceipt()
        {

            
             
            #region NEW
            isEnableNameMultipleLine = SelectedPrinter.isEnableNameMultipleLine;
            isShowAbbreviateMemberName = SelectedPrinter.isShowAbbreviateMemberName;
            WhiteSpaceFooterReceipt = SelectedPrinter.WhiteSpaceFooterReceipt;
            WhiteSpaceHeaderReceipt = SelectedPrinter.WhiteSpaceHeaderReceipt;
            PrintWidth = SelectedPrinter.PrintWidth;
            PrinterType = SelectedPrinter.PrinterType;
            ReceiptSize = SelectedPrinter.ReceiptSize;
            ToppingLayout = SelectedPrinter.ToppingLayout;
            FontWeight = SelectedPrinter.FontWeight;
            // The on-screen preview always uses the narrow thermal base (19, and 25 for the grand
            // total) whatever the printer. For example, a HeaderFontSize offset of 3 gives 22, and
            // an offset of -30 is clamped to 1.
            PreviewHeaderFontSize = Math.Max(1, 19 + (SelectedPrinter.HeaderFontSize));
            PreviewSubHeaderFontSize = Math.Max(1, 19 + (SelectedPrinter.SubHeaderFontSize));
            PreviewOrderFontSize = Math.Max(1, 19 + (SelectedPrinter.OrderFontSize));
            PreviewSummaryFontSize = Math.Max(1, 19 + (SelectedPrinter.SummaryFontSize));
            // Grand total uses the summary offset, since the printer has no separate grand total
            // setting.
            PreviewGrandTotalFontSize = Math.Max(1, 25 + (SelectedPrinter.SummaryFontSize));
            PreviewFooterFontSize = Math.Max(1, 19 + (SelectedPrinter.FooterFontSize));
            

            // Printer types 0 and 3 share the thermal layout. Every other type falls to the scaled
            // branch below.
            if(PrinterType == 0 || PrinterType == 3)
            {
                // PrintWidth 0 picks the narrow 360-wide layout. Any other value picks the
                // 720-wide layout, where offsets count double: an offset of 2 gives 34 + 4 = 38.
                if(PrintWidth == 0)
                {
                    ReceiptWidth = 360;
                    ReceiptFontSize = 19;
                    ReceiptSummaryFontSize = 25;
                    HeaderFontSize = 19 + SelectedPrinter.HeaderFontSize;
                    SubHeaderFontSize = 19 + SelectedPrinter.SubHeaderFontSize;
                    OrderFontSize = 19 + SelectedPrinter.OrderFontSize;
                    SummaryFontSize = 19 + SelectedPrinter.SummaryFontSize;
                    GrandTotalFontSize = 25 + SelectedPrinter.SummaryFontSize;
                    FooterFontSize = 19 + SelectedPrinter.FooterFontSize;
                    ReceiptWidthStock = 33;
                }
                else
                {
                    ReceiptWidth = 720;
                    ReceiptFontSize = 34;
                    ReceiptSummaryFontSize = 40;
                    HeaderFontSize = 34 + (SelectedPrinter.HeaderFontSize * 2);
                    SubHeaderFontSize = 34 + (SelectedPrinter.SubHeaderFontSize * 2);
                    OrderFontSize = 34 + (SelectedPrinter.OrderFontSize * 2);
                    SummaryFontSize = 34 + (SelectedPrinter.SummaryFontSize * 2);
                    GrandTotalFontSize = 40 + (SelectedPrinter.SummaryFontSize * 2);
                    FooterFontSize = 34 + (SelectedPrinter.FooterFontSize * 2);
                    ReceiptWidthStock = 58;
                }
            }
            else
            {
                // Non-thermal printers use smaller bases with half the offset. With PrintWidth 0
                // and an offset of 4, HeaderFontSize is 10 + 2 = 12.
                if(PrintWidth == 0)
                {
                    ReceiptFontSize = 10;
                    ReceiptSummaryFontSize = 15;
                    HeaderFontSize = 10 + (SelectedPrinter.HeaderFontSize / 2);
                    SubHeaderFontSize = 10 + (SelectedPrinter.SubHeaderFontSize / 2);
                    OrderFontSize = 10 + (SelectedPrinter.OrderFontSize / 2);
                    SummaryFontSize = 10 + (SelectedPrinter.SummaryFontSize / 2);
                    GrandTotalFontSize = 15 + (SelectedPrinter.SummaryFontSize / 2);
                    FooterFontSize = 10 + (SelectedPrinter.FooterFontSize / 2);
                    ReceiptWidthStock = 16;
                }
                else
                {
                    ReceiptFontSize = 13;
                    ReceiptSummaryFontSize = 19;
                    HeaderFontSize = 13 + (SelectedPrinter.HeaderFontSize / 2);
                    SubHeaderFontSize = 13 + (SelectedPrinter.SubHeaderFontSize / 2);
                    OrderFontSize = 13 + (SelectedPrinter.OrderFontSize / 2);
                    SummaryFontSize = 13 + (SelectedPrinter.SummaryFontSize / 2);
                    GrandTotalFontSize = 19 + (SelectedPrinter.SummaryFontSize / 2);
                    FooterFontSize = 13 + (SelectedPrinter.FooterFontSize / 2);
                    ReceiptWidthStock = 21;
                }
                // For these printers the width comes from the PrintScaleAllDevice text. int.Parse
                // throws FormatException on a non-numeric value, which OnDialogOpened catches and
                // shows as an alert.
                ReceiptWidth = int.Parse(SelectedPrinter.PrintScaleAllDevice);
            }

            // A header image size of 0 is read as 100 percent, so by default the image spans the
            // full receipt width (360 in the preview, ReceiptWidth when printed).
            var headerSizePercent = SelectedPrinter.HeaderImageSize == 0 ? 100 : SelectedPrinter.HeaderImageSize;
            PreviewHeaderImageSize = 360 * (headerSizePercent / 100);
            HeaderImageSize = Convert.ToDouble(ReceiptWidth) * (headerSizePercent / 100);
            //scale receipt
            ReceiptFontSize *= SelectedPrinter.FontSizeScale;
            // FontSizeScale multiplies only the base receipt font, the summary font and the width
            // stock value; the per-section sizes set above stay unscaled. A scale of 1.5 turns 19
            // into 28.5.
            ReceiptSummaryFontSize *= SelectedPrinter.FontSizeScale;
            ReceiptWidthStock *= SelectedPrinter.FontSizeScale;

            isShowCopiedText = SelectedPrinter.isShowCopiedText;
            isShowProductCode = SelectedPrinter.isShowProductCode;
            isShowNumberCopiedText = SelectedPrinter.isShowNumberCopiedText;

            #endregion
        }

        /// <summary>
        /// Only flips the flag the view binds to; ReceiptDateTime itself is left as it is.
        /// </summary>
        private void OnToggleShowReceiptDateTime()
        {
            isShowReceiptDateTime = !isShowReceiptDateTime;
        }

        /// <summary>
        /// Rebuilds the shown lists from the transaction's full lists on each toggle, so hiding and
        /// then showing again restores every line.
        /// </summary>
        private void OnToggleHideZeroPriceOrders()
        {
            hideZeroPriceOrders = !hideZeroPriceOrders;

            if (hideZeroPriceOrders)
            {
                // Inside this branch hideZeroPriceOrders is true, so the filter keeps only orders
                // with price above 0 and promotions with discount_max above 0. An order priced 0
                // is dropped, and one priced 0.01 stays.
                HistoryOrderList = TransactionHistory.order_list.Where(order => !hideZeroPriceOrders || order.price > 0).ToList();
                HistoryPromotionList = TransactionHistory.promotions.Where(promotion => !hideZeroPriceOrders || promotion.discount_max > 0).ToList();
            }
            else
            {
                HistoryOrderList = TransactionHistory.order_list;
                HistoryPromotionList = TransactionHistory.promotions;
            }
        }

        /// <summary>
        /// Derives the money figures from TransactionHistory and the already set MemberData,
        /// StaffData, SelectedCashRegister and ShopSetting. It is async void, so the caller resumes
        /// at its first await, and InstallmentReceipt can be filled after LoadData has moved on.
        /// </summary>
        private async void SetReceiptData()
        {
            // tax_percent is stored as a fraction, so 0.07 is shown as 7.
            VatPercentDisplay = (TransactionHistory.tax_percent) * 100;

            if (CalculateVersionCode >= 2)
            {
                // Newer transactions rebuild Total by summing each line's discounted total. Two
                // lines of 50 and 30.5 give 80.5.
                Total = TransactionHistory.order_list.Aggregate(0.0, (sum, item) => sum.Addition(item.total_price_include_discount).ToDouble());
                // Service charge fields are only written when a charge exists. Otherwise they keep
                // their current values, which are 0 on a fresh view model.
                if (TransactionHistory.service_charge_total > 0)
                {
                    ServiceChargeRate = TransactionHistory.service_charge_percent * 100;
                    ServiceChargeValue = TransactionHistory.service_charge_total;
                }

                TaxVat = TransactionHistory.total_vat;

                // A non-zero rounding amount that excludes VAT is preferred; otherwise the plain
                // rounding_amount is used.
                RoundingAmount = TransactionHistory.rounding_amount_exclude_vat != 0 ? TransactionHistory.rounding_amount_exclude_vat : TransactionHistory.rounding_amount;
            }
            else
            {
                // Older transactions add the bill discount back onto a stored total, picking the
                // base in this order: before_service_charge when a service charge exists, then
                // sub_total plus sub_total_exclude_vat for VAT-registered, tax-inclusive layout 2,
                // else grand_total. For example, a grand_total of 90 with a discount of 10 gives a
                // Total of 100.
                if (TransactionHistory.service_charge_total > 0)
                {
                    Total = TransactionHistory.before_service_charge.Addition(TransactionHistory.discount).ToDouble();
                    ServiceChargeRate = TransactionHistory.service_charge_percent * 100;
                    ServiceChargeValue = TransactionHistory.service_charge_total;
                }
                else if (TransactionHistory.register_vat == true && TransactionHistory.product_tax_inclusive == true && TransactionHistory.vat_layout == 2)
                {
                    Total = TransactionHistory.sub_total.Addition(TransactionHistory.sub_total_exclude_vat).Addition(TransactionHistory.discount).ToDouble();
                }
                else
                {
                    Total = TransactionHistory.grand_total.Addition(TransactionHistory.discount).ToDouble();
                }

                var decimalPlaces = Utility.Instance.ShopCurrency.decimal_places;

                // VAT is computed by the shop helper from the stored subtotals and the shop
                // currency's decimal places, instead of being read from total_vat.
                TaxVat = ShopHelper.Instance.GetVatForReceipt(TransactionHistory.sub_total_exclude_vat, TransactionHistory.sub_total, TransactionHistory.grand_total, decimalPlaces);
                RoundingAmount = TransactionHistory.rounding_amount;
            }


            #region ================> NEW
            if (TransactionHistory.vat_layout == 2)
            {
                SubTotalAll = TransactionHistory.sub_total_exclude_vat.Addition(TransactionHistory.sub_total).ToDouble();
            }
            else
            {
                SubTotalAll = TransactionHistory.grand_total;
            }

            Discount = TransactionHistory.discount;
            DiscountByBill = TransactionHistory.discount_by_bill;
            DiscountByPoints = TransactionHistory.discount_by_points;
            GrandTotal = TransactionHistory.grand_total;

            // A passed-in receipt marked as the selected payment supplies its own installment
            // data, so no fetch is made.
            if (_isSelectedPaymentReceipt)
            {
                InstallmentReceipt = _manualPrintReceipt.installmentReceiptOverride;
            }
            else if (TransactionHistory.installment_status == true)
            {
                try
                {
                    // The last record in the returned list is shown. If the call throws, the error
                    // is logged and InstallmentReceipt keeps its previous value.
                    var installmentDataResponse = await _repository.LoadInstallmentsByTransactionIdAsync(TransactionHistory._id);
                    if (installmentDataResponse.data.Count > 0)
                    {
                        InstallmentReceipt = installmentDataResponse.data[installmentDataResponse.data.Count - 1];
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "TransactionHistory: LoadInstallmentsByTransactionIdAsync failed");
                }
            }

            Paid = TransactionHistory.paid;
            Change = TransactionHistory.change;

            FullNameMember = ShopHelper.Instance.GetFullNameMember(MemberData);

            FullNameStaff = ShopHelper.Instance.GetFullNameStaffOnReceipt(StaffData);

            PaymentType = TransactionHistory.segment_type;
            PaymentTypeName = Utility.Instance.GetPaymentTypeName(TransactionHistory.segment_detail_type, ShopSetting, TransactionHistory.multi_channel_payment);
            SubTotalExcludeVatValue = TransactionHistory.sub_total_exclude_vat;
            GrandTotalBeforeTax = TransactionHistory.sub_total;

            // A transaction without a cash register shows an empty name instead of throwing.
            CashRegisterName = SelectedCashRegister != null ? SelectedCashRegister.name : "";
            // The passed-in receipt's code wins only when it is marked as the selected payment and
            // the code is not blank; otherwise the code comes from Utility.GetCodeABB.
            Code = _isSelectedPaymentReceipt && !string.IsNullOrWhiteSpace(_manualPrintReceipt.transaction.code)
                ? _manualPrintReceipt.transaction.code
                : Utility.Instance.GetCodeABB(TransactionHistory);

            VatLayout = TransactionHistory.vat_layout;
            #endregion

            

        }

        /// <summary>
        /// Prints the receipt. A passed-in receipt is published as an event and the dialog closes.
        /// Otherwise the view is rendered and sent to the default printer after a 300 ms debounce.
        /// On a printer error the global handler is given a retry callback that runs this method
        /// again.
        /// </summary>
        private void OnPrintReport()
        {
            if (_manualPrintReceipt != null)
            {
                // Ignores the request while data is still loading or after the receipt was already
                // sent, so one receipt is not published twice.
                if (_manualPrintRequested || isLoading)
                {
                    return;
                }

                _manualPrintRequested = true;
                try
                {
                    _ea.GetEvent<PrintReceiptSentEvent>().Publish(_manualPrintReceipt);
                    // The dialog closes only after Publish returns without throwing. If it throws,
                    // the flag is reset so the user can try again from the alert.
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                }
                catch (Exception e)
                {
                    _manualPrintRequested = false;
                    ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), e.Message);
                }

                return;
            }

            printReportDT.Debounce(async () =>
            {

                // The debounced callback may run off the UI thread. In that case the whole method
                // is invoked again on the dispatcher, which debounces it once more, and this run
                // stops.
                if (!Application.Current.Dispatcher.CheckAccess()) //Check Its thread
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        OnPrintReport();
                    });
                    return;
                }

                try
                {
                    var itemsControl = _HistoryReceiptTemplateView.FindName("RootReceipt") as DependencyObject;
                    var element = itemsControl as FrameworkElement;
                    var printerType = SelectedPrinter.PrinterType;
                    var printerInterface = SelectedPrinter.PrinterInterface;
                    var printerName = SelectedPrinter.PrinterName;
                    var isEnableCutPaper = SelectedPrinter.isEnableCutPaper;
                    var isEnableBeepSound = SelectedPrinter.isEnableBeepSound;
                    // Short pause so the receipt view can finish layout before it is captured.
                    await Task.Delay(300);
                    // Thermal printers (types 0 and 3) receive a bitmap of the rendered receipt;
                    // other types print the visual element through WPF.
                    if (printerType == 0 || printerType == 3)
                    {
                        Bitmap rawImageBitmap = null;

                        try
                        {
                            // The element is captured at Render priority so pending layout and
                            // render work runs before the bitmap is taken.
                            rawImageBitmap = await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
                            {
                                return Utility.Instance.CaptureElementToBitmap(element);
                            }, System.Windows.Threading.DispatcherPriority.Render);

                            var printWidth = SelectedPrinter.PrintWidth;
                            // This branch only runs for types 0 and 3, so the thermal scale text
                            // is the one parsed here. A non-numeric value throws and ends in the
                            // catch below.
                            var printScale = SelectedPrinter.PrinterType == 0 || SelectedPrinter.PrinterType == 3
                                ? int.Parse(SelectedPrinter.PrintScaleThermal)
                                : int.Parse(SelectedPrinter.PrintScaleAllDevice);
                            var ipAddress = SelectedPrinter.IpAddress;
                            // Port is parsed for network printers only; a non-numeric Port then
                            // throws here and ends in the catch below. The int.Parse of the scale
                            // above behaves the same way.
                            var port = printerInterface == 1 ? int.Parse(SelectedPrinter.Port) : 0;
                            // Type 0 sends image mode 0 and type 3 sends mode 1.
                            var printImageMode = printerType != 0 ? 1 : 0;
                            // Footer feed is at least 200, then converted to whole steps of 100 by
                            // rounding up: 200 gives 2 and 250 gives 3.
                            var footerFeedMm = SelectedPrinter.WhiteSpaceFooterReceipt > 200
                                ? SelectedPrinter.WhiteSpaceFooterReceipt
                                : 200;
                            var feedBeforeCut = Math.Ceiling(footerFeedMm / 100.0).ToInt();

                            // Interface 0 sends to a named USB printer and interface 1 to an IP
                            // address. If neither matches, for example with a blank name or
                            // address, nothing is printed and the dialog stays open.
                            if (printerInterface == 0 && !string.IsNullOrWhiteSpace(printerName))
                            {
                                
                                RawPrinterHelper.PrinterReceiptUSB(rawImageBitmap, printWidth, printScale, printerName, isEnableCutPaper, 24, printImageMode, feedBeforeCut);
                                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                            }
                            else if (printerInterface == 1 && !string.IsNullOrWhiteSpace(ipAddress))
                            {
                                // IMPORTANT: Clone the bitmap before passing it to the Task.Run
                                // This ensures we have a separate copy that won't be disposed by the finally block
                                using (var clonedBitmap = (Bitmap)rawImageBitmap.Clone())
                                {
                                    // The network send runs off the UI thread with 5000 as its
                                    // last argument, and the dialog closes only after it completes
                                    // without throwing.
                                    await Task.Run(() => RawPrinterHelper.PrinterReceiptNetwork(
                                        clonedBitmap,
                                        printWidth, printScale,
                                        ipAddress,
                                        port,
                                        isEnableCutPaper,
                                        isEnableBeepSound,
                                        24, printImageMode, feedBeforeCut, 5000));
                                }

                                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                            }
                        }
                        finally
                        {
                            // Always dispose the original bitmap after printing is complete
                            if (rawImageBitmap != null)
                            {
                                rawImageBitmap.Dispose();
                                rawImageBitmap = null;
                            }
                        }
                        
                    }
                    else
                    {

                        // On this path the live element is printed as it is; awaiting at Render
                        // priority lets layout settle before its size is read.
                        var elementForPrinter = await Dispatcher.CurrentDispatcher.InvokeAsync(() =>
                        {
                            // Use the existing element directly without cloning
                            return element;
                        }, System.Windows.Threading.DispatcherPriority.Render);


                        // Only a named USB printer is handled for page printers; the network
                        // interface does nothing here.
                        if (printerInterface == 0 && !string.IsNullOrWhiteSpace(printerName))
                        {
                            var printDialog = new PrintDialog();

                            // Only types 1 and 2 print a document; other non-thermal types on USB
                            // reach just the optional paper cut below.
                            if (printerType == 1 || printerType == 2)
                            {
                                //use for A4/A5
                                var pageMediaSize = new PageMediaSize(elementForPrinter.ActualWidth, elementForPrinter.ActualHeight);
                                // The page size is set to the rendered receipt's own size, so the
                                // whole receipt fits on one page.
                                printDialog.PrintTicket.PageMediaSize = pageMediaSize;

                                PrintQueueCollection printQueues;
                                // Print queues are listed from the local print server. The first
                                // queue whose name matches the printer name exactly is used, and
                                // null is set when none matches.
                                using (var printServer = new PrintServer())
                                {
                                    printQueues = printServer.GetPrintQueues();
                                }
                                var selectedPrinter = printQueues.Where(item => item.Name.Equals(printerName)).FirstOrDefault();
                                printDialog.PrintQueue = selectedPrinter;

                                // Second pause before the fixed document is built from the
                                // element.
                                await Task.Delay(300);
                                var fixedDocument = PrinterHelper.GetFixedDocumentForTermal(elementForPrinter, printDialog);

                                printDialog.PrintDocument(fixedDocument.DocumentPaginator, "OBLAREX Receipt");

                            }

                            // A cut command is sent to the USB printer after the job when the
                            // printer has cutting enabled.
                            if (isEnableCutPaper == true)
                            {
                                RawPrinterHelper.CutPageUSB(printerName);
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    Log.Error(e, "TransactionHistory: PrintReport failed");
                    // Errors are logged and then handed to the shared printer error handler with
                    // the printer's address and name. Its retry callback runs OnPrintReport again
                    // from the start.
                    await Utility.Instance.HandleGlobalPrinterConnectionErrorAsync(
                    SelectedPrinter.IpAddress,
                    SelectedPrinter.PrinterName,
                    async () => {  
                        OnPrintReport(); // 🔄 retry action
                        await Task.CompletedTask;
                    },
                    "PrintReport",
                    _ea);
                }


            },
            TimeSpan.FromMilliseconds(300));




        }

        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Escape closes the dialog at any time. Enter is marked handled so it does not reach other
        /// controls, and it prints unless loading is still in progress.
        /// </summary>
        private void KeyDownEventHandler(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                OnCancel();
            }
            else if (e.Key == Key.Return)
            {
                //block enter key on loading
                if (isLoading)
                {
                    return;
                }

                e.Handled = true;
                OnPrintReport();
            }
        }

        /// <summary>
        /// The alert task is not awaited, so the caller continues as soon as the alert is started.
        /// </summary>
        void ShowAlertDialog(string title, string content)
        {
            Utility.Instance.ShowAlertDialogAsync(title, content, "", TRANSACTION_HISTORY_DIALOG_HOST);
        }

        /// <summary>
        /// Records a single App Center event noting that the transaction history view was opened.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            var properties = new Dictionary<string, string>
            {
                { "EventAction", "Navigate" },
            };

            Analytics.TrackEvent("TransactionHistoryView", properties);
        }

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// The dialog can always be closed; nothing is checked before closing.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }
        /// <summary>
        /// Nothing is released on close.
        /// </summary>
        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Encodes the given text as a 200 by 200 QR code with no margin and publishes it as
        /// FooterQRCodeImage. Encoding runs on a worker thread, and the BitmapImage is filled on
        /// the UI thread through the dispatcher. Any exception, including one from encoding, leaves
        /// the image null.
        /// </summary>
        private async Task GenerateFooterQRcode(string code)
        {
            try
            {
                BitmapImage _tmpQRCodeImage = new BitmapImage();

                await Task.Run(() =>
                {
                    //generate QRCode
                    using (MemoryStream ms = new MemoryStream())
                    {
                        var writer = new BarcodeWriter
                        {
                            Format = BarcodeFormat.QR_CODE,
                            Options = new ZXing.Common.EncodingOptions
                            {
                                Height = 200,
                                Width = 200,
                                Margin = 0,
                                PureBarcode = true
                            }
                        };

                        using (var bitmap = writer.Write(code))
                        {
                            // JPEG bytes are written to the stream and it is rewound so the
                            // BitmapImage reads from the start.
                            bitmap.Save(ms, ImageFormat.Jpeg);
                            ms.Position = 0;
                        }

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            _tmpQRCodeImage.BeginInit();
                            _tmpQRCodeImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            // OnLoad makes EndInit read the whole stream at once, so the image
                            // stays valid after the using block disposes the stream.
                            _tmpQRCodeImage.CacheOption = BitmapCacheOption.OnLoad;
                            _tmpQRCodeImage.UriSource = null;
                            _tmpQRCodeImage.StreamSource = ms;
                            _tmpQRCodeImage.EndInit();
                            FooterQRCodeImage = _tmpQRCodeImage;
                        });
                    }

                });
            }
            catch (Exception)
            {
                FooterQRCodeImage = null;
            }
        }

        /// <summary>
        /// Same steps as GenerateFooterQRcode, but the 200 by 200 QR result is published as
        /// ETaxQRCodeImage, which is null on any failure.
        /// </summary>
        private async Task GenerateETaxQRcode(string code)
        {
            try
            {
                BitmapImage _tmpQRCodeImage = new BitmapImage();

                await Task.Run(() =>
                {
                    //generate QRCode
                    using (MemoryStream ms = new MemoryStream())
                    {
                        var writer = new BarcodeWriter
                        {
                            Format = BarcodeFormat.QR_CODE,
                            Options = new ZXing.Common.EncodingOptions
                            {
                                Height = 200,
                                Width = 200,
                                Margin = 0,
                                PureBarcode = true
                            }
                        };

                        using (var bitmap = writer.Write(code))
                        {
                            bitmap.Save(ms, ImageFormat.Jpeg);
                            ms.Position = 0;
                        }

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            _tmpQRCodeImage.BeginInit();
                            _tmpQRCodeImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            _tmpQRCodeImage.CacheOption = BitmapCacheOption.OnLoad;
                            _tmpQRCodeImage.UriSource = null;
                            _tmpQRCodeImage.StreamSource = ms;
                            _tmpQRCodeImage.EndInit();
                            ETaxQRCodeImage = _tmpQRCodeImage;
                        });
                    }

                });
            }
            catch (Exception)
            {
                ETaxQRCodeImage = null;
            }
        }

        /// <summary>
        /// Encodes the code as a 200 by 50 CODE_128 barcode with no margin and publishes
        /// TransactionBarCodeImage. It is set to null when encoding or loading throws, for example
        /// on contents the format cannot encode.
        /// </summary>
        private async Task GenerateTransactionBarcodeImage(string code)
        {
            try
            {
                BitmapImage _tmpQRCodeImage = new BitmapImage();

                await Task.Run(() =>
                {
                    //generate barcode
                    using (MemoryStream ms = new MemoryStream())
                    {
                        var writer = new BarcodeWriter
                        {
                            Format = BarcodeFormat.CODE_128,
                            Options = new ZXing.Common.EncodingOptions
                            {
                                Height = 50,
                                Width = 200,
                                Margin = 0,
                                PureBarcode = true
                            }
                        };

                        using (var bitmap = writer.Write(code))
                        {
                            bitmap.Save(ms, ImageFormat.Jpeg);
                            ms.Position = 0;
                        }

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            _tmpQRCodeImage.BeginInit();
                            _tmpQRCodeImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            _tmpQRCodeImage.CacheOption = BitmapCacheOption.OnLoad;
                            _tmpQRCodeImage.UriSource = null;
                            _tmpQRCodeImage.StreamSource = ms;
                            _tmpQRCodeImage.EndInit();
                            TransactionBarCodeImage = _tmpQRCodeImage;
                        });
                    }

                });
            }
            catch (Exception)
            {
                TransactionBarCodeImage = null;
            }
        }
        private TemplateReceiptAbbreviate _template;
        /// <summary>
        /// Abbreviated receipt template from the shop's printing settings, or a fresh one whose
        /// title depends on whether the shop is VAT registered.
        /// </summary>
        public TemplateReceiptAbbreviate Template
        {
            get { return _template; }
            set { SetProperty(ref _template, value); }
        }

        private ObservableCollection<SegmentDetail> _segmentDetailTypeList;
        /// <summary>
        /// Payment segments shown on the receipt. LoadData falls back to a one-item list holding
        /// segment_detail_type when the list is missing or empty.
        /// </summary>
        public ObservableCollection<SegmentDetail> SegmentDetailTypeList
        {
            get { return _segmentDetailTypeList; }
            set { SetProperty(ref _segmentDetailTypeList, value); }
        }



        /// <summary>
        /// Entry point when the dialog opens. The steps run in order: read the parameters, show
        /// loading, load the settings and TransactionHistory, run LoadData, schedule HideLoading,
        /// maybe auto print, and track the view. A missing TransactionHistory parameter makes
        /// LoadData throw a NullReferenceException, which ends in the alert below.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Serilog.Log.Information($"{MethodInfo.GetCurrentMethod().Name} {this.GetType().Name}\n");

            try
            {
                _manualPrintReceipt = parameters.ContainsKey("ManualPrintReceipt")
                    ? parameters.GetValue<PrintReceipt>("ManualPrintReceipt")
                    : null;
                _manualPrintRequested = false;
                // The selected payment flag is honoured only when a receipt was passed in; on its
                // own the parameter is ignored.
                _isSelectedPaymentReceipt = _manualPrintReceipt != null
                    && parameters.ContainsKey("IsSelectedPaymentReceipt")
                    && parameters.GetValue<bool>("IsSelectedPaymentReceipt");
                ManualReceiptCode = _isSelectedPaymentReceipt ? _manualPrintReceipt.transaction.code : null;

                ShowLoading();

                // Short pause so the dialog can show its loading state before the work starts.
                await Task.Delay(200);

                SolveNorettings = Utility.Instance.SolveNorettings;

                // A scale of 0 would make BarcodeHeight and QRcodeHeight 0, so it is replaced with
                // 1, giving heights of 100 and 200.
                if(SolveNorettings.ScaleBarcodeInReceipt == 0) {
                    SolveNorettings.ScaleBarcodeInReceipt = 1; //default scale
                }
                
                if (parameters.ContainsKey("ShopSetting"))
                {
                    var shopSetting = parameters.GetValue<Shop>("ShopSetting");
                    ShopSetting = shopSetting;
                }

                if (parameters.ContainsKey("TransactionHistory"))
                {
                    var transactionHistory = parameters.GetValue<TransactionHistory>("TransactionHistory");
                    TransactionHistory = transactionHistory;

                    // The shown lists start as the full transaction lists, so zero-price orders
                    // are visible until the user toggles them off.
                    HistoryOrderList = transactionHistory.order_list;
                    HistoryPromotionList = transactionHistory.promotions;

                    CalculateVersionCode = TransactionHistory.version_code;
                }

                await LoadData();

                // Loading is hidden a second after LoadData returns, not at once, which also keeps
                // Enter blocked during that time.
                loadingDT.Debounce(() =>
                {
                    HideLoading();
                },
                TimeSpan.FromSeconds(1));

                // Auto printing is skipped for a passed-in receipt, so such a receipt is only sent
                // when the user asks.
                if (_manualPrintReceipt == null && Utility.Instance.SolveNorettings.isEnableAutoPrintInPreview == true)
                {
                    PrintAuto();
                }


                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                // The loading state is cleared first and the alert is delayed slightly so it does
                // not overlap the closing spinner.
                HideLoading();
                await Task.Delay(300);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }

        /// <summary>
        /// Fire-and-forget print after a 300 ms delay. It goes through the debounced render path,
        /// which does not check isLoading.
        /// </summary>
        private async void PrintAuto()
        {
            await Task.Delay(300);
            OnPrintReport();
        }

        /// <summary>
        /// Fills every bound property from TransactionHistory and ShopSetting. The order matters:
        /// SelectedPrinter is needed by the price-per-unit check and by SetupReceipt, and
        /// MemberData, StaffData and SelectedCashRegister must be set before SetReceiptData reads
        /// them. ShopSetting must have been passed in, or the template step throws.
        /// </summary>
        private async Task LoadData()
        {

            BarcodeHeight = (int)(SolveNorettings.ScaleBarcodeInReceipt * 100);
            QRcodeHeight = (int)(SolveNorettings.ScaleBarcodeInReceipt * 200);
            if (TransactionHistory.segment_detail_type_list != null && TransactionHistory.segment_detail_type_list.Count > 0)
            {
                SegmentDetailTypeList = new ObservableCollection<SegmentDetail>(TransactionHistory.segment_detail_type_list);
            }
            else
            {
                var segmentDetailTypeList = new List<SegmentDetail>(){ TransactionHistory.segment_detail_type };
                SegmentDetailTypeList = new ObservableCollection<SegmentDetail>(segmentDetailTypeList);
            }

            // The first segment with pay_type 12 supplies FoodDeliveryNumber. A blank reference,
            // or no such segment, leaves it null so the view can hide it.
            var foudDelivery = SegmentDetailTypeList.FirstOrDefault(item => item != null && item.pay_type == 12);
           
            if(foudDelivery != null)
            {
                FoodDeliveryNumber = !string.IsNullOrWhiteSpace(foudDelivery.reference_number) ? foudDelivery.reference_number : null;
            }
            else
            {
                FoodDeliveryNumber = null;
            }
           

            var printers = await SQLiteHelper.Instance.GetPrinterAllAsync();
            // The printer used is the first one that is both enabled and default. When there is
            // none, a new Printer with default values stands in, so later code never reads a null
            // SelectedPrinter.
            var selectedPrinter = printers.Where(printer => printer.isEnablePrinter && printer.isDefault).FirstOrDefault();
            SelectedPrinter = selectedPrinter != null ? selectedPrinter : new Printer();

            // The shop's abbreviated template is used when present. Otherwise a new one gets a
            // translated title chosen by whether the shop is VAT registered.
            if (ShopSetting.printing_template != null)
            {
                var template = ShopSetting.printing_template;
                if (template.receipt_abbreviate != null)
                {
                    Template = template.receipt_abbreviate;
                }
                else
                {
                    Template = new TemplateReceiptAbbreviate();
                    Template.receipt_title.value = ShopSetting.register_vat
                        ? "CustomFontReceiptTitleAbb".Translate()
                        : "CustomFontReceiptTitleNoVat".Translate();
                }
            }
            else
            {
                Template = new TemplateReceiptAbbreviate();
                Template.receipt_title.value =  ShopSetting.register_vat 
                    ? "CustomFontReceiptTitleAbb".Translate() 
                    : "CustomFontReceiptTitleNoVat".Translate();
            }


            // The footer QR code is only built when the shop has non-empty QR text; otherwise
            // FooterQRCodeImage keeps its current value.
            if(ShopSetting.qrcode_receipt != null && ShopSetting.qrcode_receipt != "")
            {
                await GenerateFooterQRcode(ShopSetting.qrcode_receipt);
            }

            if (ShopSetting.barcode_status)
            {
                // The barcode source is chosen in this order: the selected payment code from the
                // passed-in receipt, the abbreviated tax invoice code, the credit delivery code,
                // then codeTmp. If none applies, the value stays empty and is still handed to the
                // barcode generator.
                string barcodeValue = "";
                if (_isSelectedPaymentReceipt && !string.IsNullOrWhiteSpace(_manualPrintReceipt.transaction.code))
                {
                    barcodeValue = _manualPrintReceipt.transaction.code;
                }
                else if (TransactionHistory.reference_tax_invoice_abbreviate != null)
                {
                    barcodeValue = TransactionHistory.reference_tax_invoice_abbreviate.code;
                }
                else if (TransactionHistory.reference_credit_delivery != null)
                {
                    barcodeValue = TransactionHistory.reference_credit_delivery.code;
                }
                else if (!string.IsNullOrWhiteSpace(TransactionHistory.codeTmp))
                {
                    barcodeValue = TransactionHistory.codeTmp;
                }

                await GenerateTransactionBarcodeImage(barcodeValue);
            }


            // With an e-tax code on the abbreviated invoice, the code is upper-cased and a QR code
            // is built from a link made of that code and the shop's dbname. Otherwise both the
            // code and the image are cleared.
            if(TransactionHistory.reference_tax_invoice_abbreviate != null 
                && !string.IsNullOrWhiteSpace(TransactionHistory.reference_tax_invoice_abbreviate.etax_code))
            {
                ETaxCode = TransactionHistory.reference_tax_invoice_abbreviate.etax_code.ToUpper();
                var changeValue = "https://go.etax.example/share/e-tax/" + ETaxCode + "?shopId=" + ShopSetting.dbname;
                await GenerateETaxQRcode(changeValue);
            }
            else
            {
                ETaxCode = "";
                ETaxQRCodeImage = null;
            }

            isShowPricePerUnit = false;
            StockOrderMax = TransactionHistory.order_list.Max(order => order.stock);
            var memberData = TransactionHistory.buyer_detail;


            // Each order with stock other than 1 sets the flag from the printer setting. With
            // stocks of 1, 2 and 1 it takes the printer value; with all stocks equal to 1 it stays
            // false.
            TransactionHistory.order_list.ForEach(order =>
            {
                if (order.stock != 1)
                {
                    isShowPricePerUnit = SelectedPrinter.isEnablePricePerUnit;
                }
            });

            MemberData = memberData;
            // The acting staff member is shown when recorded; otherwise the staff member stored on
            // the transaction is shown.
            StaffData = TransactionHistory.actual_staff_detail != null ? TransactionHistory.actual_staff_detail : TransactionHistory.staff_detail;
            SelectedCashRegister = TransactionHistory.cash_register;
            // Called without awaiting, so any installment fetch inside it may finish after
            // LoadData returns.
            SetReceiptData();

            // The date and time line is shown again each time the dialog loads, whatever the
            // previous toggle state.
            isShowReceiptDateTime = true;
            var timestamp = TransactionHistory.timestamp;
            var returnDate = TransactionHistory.return_date;
            // Successful transactions show their timestamp; any other status shows return_date.
            // Parsing uses the current culture, and formatting uses en-US so the result is always
            // a Gregorian day/month/year date.
            ReceiptDateTime = TransactionHistory.status.Equals("success") ? DateTime.Parse(timestamp).ToString("dd/MM/yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-US"))
                                                                          : DateTime.Parse(returnDate).ToString("dd/MM/yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-US"));

            // A non-blank date on the passed-in selected payment receipt replaces the computed
            // one.
            if (_isSelectedPaymentReceipt && !string.IsNullOrWhiteSpace(_manualPrintReceipt.receiptDateTimeOverride))
            {
                ReceiptDateTime = _manualPrintReceipt.receiptDateTimeOverride;
            }

            // Layout is set up last so it uses the printer chosen above and its values are not
            // overwritten by earlier steps.
            SetupReceipt();

        }

        

    }
}
