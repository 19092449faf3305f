/*
 * Builds a print preview of a paused sale's order list inside a Prism dialog and sends it to one
 * or more printers. OnDialogOpened reads the dialog parameters, loads printers and the pause-sale
 * text template from SQLite, and derives titles, totals, product lines and display flags into
 * bindable properties. A 500 ms deferred step then builds one ReceiptTemplate per selected
 * printer, generates the PromptPay QR image and can start an automatic print. Each print request
 * goes through a debounced command to TryPrintOrderListOffScreen, which hands a request to a
 * lazily created OrderListPrintService. Connection failures come back through
 * HandlePrinterConnectionErrorAsync, which blocks that print until the user retries or cancels in
 * a confirm dialog. PauseSale stays as received, while PauseSaleForPrint is a clone whose note is
 * extended for printing.
 */
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Interface;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Properties;
using solbeto.Services;
using solbeto.Views;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZXing;
using ZXing.Common;

namespace solbeto.ViewModels
{
    public class PrintPauseSaleViewModel : BindableBase, IDialogAware
    {
        #region Field
        /// <summary>
        /// Identifier of the dialog host that receives every alert and confirm dialog raised here,
        /// in ShowAlertDialog and NotifyPrinterError, so they appear over this print dialog.
        /// </summary>
        const string PRINT_PAUSE_SALE_DIALOG_HOST = "PrintPauseSaleDialogHost";

        private readonly IEventAggregator _ea;
        private readonly RealmManager _realmManager;

        /// <summary>
        /// Created on the first print attempt and then reused for every later print from the same
        /// dialog instance, so its loggers and error handler are wired once.
        /// </summary>
        private OrderListPrintService _orderListPrintService;
        /// <summary>
        /// Counts print attempts in this dialog and decides whether a print is marked as a copy.
        /// OnDialogOpened sets it to 1 for a reprint and 0 otherwise, and
        /// TryPrintOrderListOffScreen increments it before each attempt, including attempts that
        /// then fail.
        /// </summary>
        private int _printCount;

        /// <summary>
        /// Debounce timer for the deferred setup in OnDialogOpened (templates, QR image, auto
        /// print), which runs 500 ms after the last scheduling call.
        /// </summary>
        private DispatcherTimer initDT = new DispatcherTimer();
        /// <summary>
        /// Debounce timer for print clicks and auto prints, so rapid repeated requests within 300
        /// ms collapse into one print.
        /// </summary>
        private DispatcherTimer printOrderDT = new DispatcherTimer();

        /// <summary>
        /// SetupPauseSaleTemplate appends the first selected printer's name to this title, after
        /// OnDialogOpened may have replaced it with a "Title" parameter.
        /// </summary>
        private string _title = "พิมพ์รายการสินค้า";
        private bool _isLoading;
        private PrintPauseSaleView _printPauseSaleView;
        private CollectionViewSource _pauseSaleProductListViewSource;
        private ObservableCollection<ReceiptTemplate> _pauseSaleTemplates;
        private List<PrintContentPauseSaleView> _pauseSaleContents;
        private ObservableCollection<Product> _pauseSaleProductList;
        private string _tableName;
        private PauseSale _pauseSale;
        /// <summary>
        /// Clone of PauseSale made in OnDialogOpened. Restaurant table/time details and the buffet
        /// time limit are appended to its note, so only the printed copy changes and PauseSale
        /// keeps the stored values used for totals and titles.
        /// </summary>
        private PauseSale _pauseSaleForPrint;
        private Member _pauseSaleMember;
        private Staff _pauseSaleStaff;
        private Product _selectedOrder;
        private string _titlePauseSale;
        private int _inCrementNumberPauseSale;
        private string _orderType;
        private int _orderQueueNumber;
        private int _queueNumberPauseSale;
        private string _queuePauseSalePrefix;
        private Shop _shopSetting;
        private double _vatPercentDisplay;
        private bool _isTaxExclusive;
        private double _totalBeforeDiscountForPauseSale;
        private MerchantFeeData _merchantFeeForPauseSale;
        private double _merchantFeeDisplayForPauseSale;
        private double _roundingAmountDisplayForPauseSale;
        private double _subTotalAll;
        private double _subTotalExcludeVatValue;
        private double _grandTotalBeforeTax;
        private double _taxVat;
        private bool _isShowPriceProduct;
        private bool _hideZeroPriceOrders;
        private bool _isShowBillDiscount;
        private bool _isShowQRCodePromtPay;
        private TemplatePauseSale _templatePauseSale;
        private PrintPauseSaleType _printPauseSaleType;
        private bool _isEnableRestaurant;
        private bool _isEnableQueuePauseSale;
        private bool _showQueueBarCodeInOrderReceipt;
        private string _receiptDateTime;
        private string _fontWeight;
        /// <summary>
        /// Holds "Full" until a default printer is passed to GetReceiptTemplate, which copies that
        /// printer's ReceiptSize here.
        /// </summary>
        private string _receiptSize = "Full";
        private string _toppingLayout;
        private int _vatLayout;
        /// <summary>
        /// Keeps "Name" until SetupPauseSaleTemplate copies PrintPauseSaleFirstPosition from the
        /// first selected printer.
        /// </summary>
        private string _previewPrintPauseSaleFirstPosition = "Name";
        /// <summary>
        /// Each preview size starts at the base of 19. GetReceiptTemplate later recomputes it as
        /// Math.Max(1, base + offset), so a default printer's negative offset can shrink it but
        /// never below 1.
        /// </summary>
        private double _previewHeaderFontSize = Math.Max(1, 19);
        private double _previewOrderFontSize = Math.Max(1, 19);
        private double _previewSummaryFontSize = Math.Max(1, 19);
        private double _previewGrandTotalFontSize = Math.Max(1, 19);
        private double _previewFooterFontSize = Math.Max(1, 19);
        private double _previewHeaderImageSize;
        private bool _isShowPricePerUnit;
        private bool _isShowDiscountPerUnit;
        private bool _isShowOrderDivider;
        private bool _isShowBarcodeInOrderReceipt;
        private bool _isShowAbbreviateMemberName;
        private bool _isShowCopiedText;
        private bool _isEnableShopName;
        private bool _isEnableNoteBill;
        private bool _isEnableReceiptShopNameRestaurant;
        private bool _isEnableReceiptNoteRestaurant;
        private bool _isShowNumberCopiedText;
        /// <summary>
        /// The default printer's per-unit price option. isShowPricePerUnit is the effective flag:
        /// it takes this value only while prices are shown and at least one product has a stock
        /// value other than 1.
        /// </summary>
        private bool _isShowPricePerUnitSetting;
        private bool _isEnableAvoidVat;
        private SolveNorettings _solveNorettings;
        /// <summary>
        /// Starts true. TryPrintOrderListOffScreen sets it to false for the duration of a print and
        /// back to true on both success and failure.
        /// </summary>
        private bool _isPrinterReady = true;
        private bool _isPrintAndClose;
        #endregion

        #region Event
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// Bound loading overlay over the preview. It is raised at the start of OnDialogOpened and
        /// cleared only inside the deferred setup.
        /// </summary>
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        public PrintPauseSaleView _PrintPauseSaleView
        {
            get { return _printPauseSaleView; }
            set { SetProperty(ref _printPauseSaleView, value); }
        }

        public CollectionViewSource PauseSaleProductListViewSource
        {
            get { return _pauseSaleProductListViewSource; }
            set { SetProperty(ref _pauseSaleProductListViewSource, value); }
        }


        public ObservableCollection<ReceiptTemplate> PauseSaleTemplates
        {
            get { return _pauseSaleTemplates; }
            set { SetProperty(ref _pauseSaleTemplates, value); }
        }

        public List<PrintContentPauseSaleView> PauseSaleContents
        {
            get { return _pauseSaleContents; }
            set { SetProperty(ref _pauseSaleContents, value); }
        }

        /// <summary>
        /// The list shown in the preview and sent to the printer. It is replaced with a new
        /// collection each time it is rebuilt rather than modified in place.
        /// </summary>
        public ObservableCollection<Product> PauseSaleProductList
        {
            get { return _pauseSaleProductList; }
            set { SetProperty(ref _pauseSaleProductList, value); }
        }

        public string TableName
        {
            get { return _tableName; }
            set { SetProperty(ref _tableName, value); }
        }

        public PauseSale PauseSale
        {
            get { return _pauseSale; }
            set { SetProperty(ref _pauseSale, value); }
        }

        public PauseSale PauseSaleForPrint
        {
            get { return _pauseSaleForPrint; }
            set { SetProperty(ref _pauseSaleForPrint, value); }
        }
        public Member PauseSaleMember
        {
            get { return _pauseSaleMember; }
            set { SetProperty(ref _pauseSaleMember, value); }
        }

        public Staff PauseSaleStaff
        {
            get { return _pauseSaleStaff; }
            set { SetProperty(ref _pauseSaleStaff, value); }
        }

        public Product SelectedOrder
        {
            get { return _selectedOrder; }
            set { SetProperty(ref _selectedOrder, value); }
        }

        /// <summary>
        /// Reflects whether a print job is running. It is false between the start of
        /// TryPrintOrderListOffScreen and the end of its await or catch.
        /// </summary>
        public bool isPrinterReady
        {
            get { return _isPrinterReady; }
            set { SetProperty(ref _isPrinterReady, value); }
        }

        public string TitlePauseSale
        {
            get { return _titlePauseSale; }
            set { SetProperty(ref _titlePauseSale, value); }
        }

        public int InCrementNumberPauseSale
        {
            get { return _inCrementNumberPauseSale; }
            set { SetProperty(ref _inCrementNumberPauseSale, value); }
        }

        public string OrderType
        {
            get { return _orderType; }
            set { SetProperty(ref _orderType, value); }
        }

        public int OrderQueueNumber
        {
            get { return _orderQueueNumber; }
            set { SetProperty(ref _orderQueueNumber, value); }
        }

        public int QueueNumberPauseSale
        {
            get { return _queueNumberPauseSale; }
            set { SetProperty(ref _queueNumberPauseSale, value); }
        }

        public string QueuePauseSalePrefix
        {
            get { return _queuePauseSalePrefix; }
            set { SetProperty(ref _queuePauseSalePrefix, value); }
        }

        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }

        /// <summary>
        /// VAT percentage for display (e.g., 7 for 7%)
        /// </summary>
        public double VatPercentDisplay
        {
            get { return _vatPercentDisplay; }
            set { SetProperty(ref _vatPercentDisplay, value); }
        }

        /// <summary>
        /// Set in OnDialogOpened to true only when the shop is VAT-registered, product prices are
        /// not tax-inclusive, and the pause sale does not avoid VAT. It is passed into every
        /// ShopHelper order recalculation.
        /// </summary>
        public bool isTaxExclusive
        {
            get { return _isTaxExclusive; }
            set { SetProperty(ref _isTaxExclusive, value); }
        }

        /// <summary>
        /// Returns the VAT rate as a fraction, for example vat_rate 7 gives 0.07. It returns 0 when
        /// no shop settings are loaded or the shop is not VAT-registered, so VatPercentDisplay
        /// becomes 0 in those cases.
        /// </summary>
        private double GetVatRate()
        {
            if (ShopSetting == null || !ShopSetting.register_vat)
                return 0;
            return ShopSetting.vat_rate / 100.0;
        }

        public double TotalBeforeDiscountForPauseSale
        {
            get { return _totalBeforeDiscountForPauseSale; }
            set { SetProperty(ref _totalBeforeDiscountForPauseSale, value); }
        }

        public MerchantFeeData MerchantFeeForPauseSale
        {
            get { return _merchantFeeForPauseSale; }
            set { SetProperty(ref _merchantFeeForPauseSale, value); }
        }

        public double MerchantFeeDisplayForPauseSale
        {
            get { return _merchantFeeDisplayForPauseSale; }
            set { SetProperty(ref _merchantFeeDisplayForPauseSale, value); }
        }

        public double RoundingAmountDisplayForPauseSale
        {
            get { return _roundingAmountDisplayForPauseSale; }
            set { SetProperty(ref _roundingAmountDisplayForPauseSale, value); }
        }

        public double SubTotalAll
        {
            get { return _subTotalAll; }
            set { SetProperty(ref _subTotalAll, value); }
        }

        public double SubTotalExcludeVatValue
        {
            get { return _subTotalExcludeVatValue; }
            set { SetProperty(ref _subTotalExcludeVatValue, value); }
        }

        public double GrandTotalBeforeTax
        {
            get { return _grandTotalBeforeTax; }
            set { SetProperty(ref _grandTotalBeforeTax, value); }
        }

        public double TaxVat
        {
            get { return _taxVat; }
            set { SetProperty(ref _taxVat, value); }
        }

        public bool isShowPriceProduct
        {
            get { return _isShowPriceProduct; }
            set { SetProperty(ref _isShowPriceProduct, value); }
        }

        public bool hideZeroPriceOrders
        {
            get { return _hideZeroPriceOrders; }
            set { SetProperty(ref _hideZeroPriceOrders, value); }
        }

        public bool isShowBillDiscount
        {
            get { return _isShowBillDiscount; }
            set { SetProperty(ref _isShowBillDiscount, value); }
        }

        public bool isShowQRCodePromtPay
        {
            get { return _isShowQRCodePromtPay; }
            set { SetProperty(ref _isShowQRCodePromtPay, value); }
        }

        public TemplatePauseSale TemplatePauseSale
        {
            get { return _templatePauseSale; }
            set { SetProperty(ref _templatePauseSale, value); }
        }

        public PrintPauseSaleType PrintPauseSaleType
        {
            get { return _printPauseSaleType; }
            set { SetProperty(ref _printPauseSaleType, value); }
        }

        public bool isEnableRestaurant
        {
            get { return _isEnableRestaurant; }
            set { SetProperty(ref _isEnableRestaurant, value); }
        }

        public bool isEnableQueuePauseSale
        {
            get { return _isEnableQueuePauseSale; }
            set { SetProperty(ref _isEnableQueuePauseSale, value); }
        }

        public bool showQueueBarCodeInOrderReceipt
        {
            get { return _showQueueBarCodeInOrderReceipt; }
            set { SetProperty(ref _showQueueBarCodeInOrderReceipt, value); }
        }

        public string ReceiptDateTime
        {
            get { return _receiptDateTime; }
            set { SetProperty(ref _receiptDateTime, value); }
        }

        public string FontWeight
        {
            get { return _fontWeight; }
            set { SetProperty(ref _fontWeight, value); }
        }

        public string ReceiptSize
        {
            get { return _receiptSize; }
            set { SetProperty(ref _receiptSize, value); }
        }

        public string ToppingLayout
        {
            get { return _toppingLayout; }
            set { SetProperty(ref _toppingLayout, value); }
        }

        public int VatLayout
        {
            get { return _vatLayout; }
            set { SetProperty(ref _vatLayout, value); }
        }

        public string PreviewPrintPauseSaleFirstPosition
        {
            get { return _previewPrintPauseSaleFirstPosition; }
            set { SetProperty(ref _previewPrintPauseSaleFirstPosition, value); }
        }

        public double PreviewHeaderFontSize
        {
            get { return _previewHeaderFontSize; }
            set { SetProperty(ref _previewHeaderFontSize, value); }
        }

        public double PreviewOrderFontSize
        {
            get { return _previewOrderFontSize; }
            set { SetProperty(ref _previewOrderFontSize, value); }
        }

        public double PreviewSummaryFontSize
        {
            get { return _previewSummaryFontSize; }
            set { SetProperty(ref _previewSummaryFontSize, value); }
        }

        public double PreviewGrandTotalFontSize
        {
            get { return _previewGrandTotalFontSize; }
            set { SetProperty(ref _previewGrandTotalFontSize, value); }
        }

        public double PreviewFooterFontSize
        {
            get { return _previewFooterFontSize; }
            set { SetProperty(ref _previewFooterFontSize, value); }
        }
        public double PreviewHeaderImageSize
        {
            get { return _previewHeaderImageSize; }
            set { SetProperty(ref _previewHeaderImageSize, value); }
        }


        public bool isShowPricePerUnit
        {
            get { return _isShowPricePerUnit; }
            set { SetProperty(ref _isShowPricePerUnit, value); }
        }

        public bool isShowDiscountPerUnit
        {
            get { return _isShowDiscountPerUnit; }
            set { SetProperty(ref _isShowDiscountPerUnit, value); }
        }

        public bool isShowOrderDivider
        {
            get { return _isShowOrderDivider; }
            set { SetProperty(ref _isShowOrderDivider, value); }
        }

        public bool isShowBarcodeInOrderReceipt
        {
            get { return _isShowBarcodeInOrderReceipt; }
            set { SetProperty(ref _isShowBarcodeInOrderReceipt, value); }
        }

        public bool isShowAbbreviateMemberName
        {
            get { return _isShowAbbreviateMemberName; }
            set { SetProperty(ref _isShowAbbreviateMemberName, value); }
        }

        public bool isShowCopiedText
        {
            get { return _isShowCopiedText; }
            set { SetProperty(ref _isShowCopiedText, value); }
        }

        public bool isEnableShopName
        {
            get { return _isEnableShopName; }
            set { SetProperty(ref _isEnableShopName, value); }
        }

        public bool isEnableNoteBill
        {
            get { return _isEnableNoteBill; }
            set { SetProperty(ref _isEnableNoteBill, value); }
        }

        /// <summary>ชื่อร้าน/หมายเหตุ ในบิลออเดอร์ โหมดร้านอาหาร ตาม printer (ใช้ร่วม preview และพิมพ์จริง)</summary>
        public bool isEnableReceiptShopNameRestaurant
        {
            get { return _isEnableReceiptShopNameRestaurant; }
            set { SetProperty(ref _isEnableReceiptShopNameRestaurant, value); }
        }

        public bool isEnableReceiptNoteRestaurant
        {
            get { return _isEnableReceiptNoteRestaurant; }
            set { SetProperty(ref _isEnableReceiptNoteRestaurant, value); }
        }

        public bool isShowNumberCopiedText
        {
            get { return _isShowNumberCopiedText; }
            set { SetProperty(ref _isShowNumberCopiedText, value); }
        }


        public bool isShowPricePerUnitSetting
        {
            get { return _isShowPricePerUnitSetting; }
            set { SetProperty(ref _isShowPricePerUnitSetting, value); }
        }

        public bool isEnableAvoidVat
        {
            get { return _isEnableAvoidVat; }
            set { SetProperty(ref _isEnableAvoidVat, value); }
        }

        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        /// <summary>
        /// When true, a successful print closes the dialog with ButtonResult.OK. It is set from the
        /// "isPrintAndClose" parameter and forced to true by both automatic print paths.
        /// </summary>
        public bool isPrintAndClose
        {
            get { return _isPrintAndClose; }
            set { SetProperty(ref _isPrintAndClose, value); }
        }
        #endregion

        #region List
        public List<Product> ProductList
        {
            get { return _productList; }
            set { SetProperty(ref _productList, value); }
        }
        private List<Product> _productList;

        public ObservableCollection<DiscountExtra> DiscountPromotions
        {
            get { return _discountPromotions; }
            set { SetProperty(ref _discountPromotions, value); }
        }
        private ObservableCollection<DiscountExtra> _discountPromotions;

        public List<Printer> PrinterList
        {
            get { return _printerList; }
            set { SetProperty(ref _printerList, value); }
        }
        private List<Printer> _printerList;
        #endregion

        #region Constructor
        /// <summary>
        /// Wires the eager commands. ToggleShowQRCodePromtPayCommand and KeyDownEventCommand are
        /// created lazily on first access instead.
        /// </summary>
        public PrintPauseSaleViewModel(IEventAggregator ea)
        {
            _ea = ea;
            _realmManager = new RealmManager();

            PrinterList = new List<Printer>();
            PauseSaleProductList = new ObservableCollection<Product>();
            DiscountPromotions = new ObservableCollection<DiscountExtra>();

            // The print command does not print directly. It goes through
            // OnPrintOrderListOffScreen's debounce, like the automatic print paths.
            PrintReportCommand = new DelegateCommand(OnPrintOrderListOffScreen);
            CancelCommand = new DelegateCommand(OnCancel);
            ToggleShowPriceProductCommand = new DelegateCommand(OnToggleShowPriceProduct);
            ToggleShowBillDiscountCommand = new DelegateCommand(OnToggleShowBillDiscount);
            ToggleHideZeroPriceOrdersCommand = new DelegateCommand(OnToggleHideZeroPriceOrders);
        }
        #endregion

        #region DelegateCommand
        public DelegateCommand PrintReportCommand { get; private set; }
        public DelegateCommand CancelCommand { get; private set; }
        public DelegateCommand ToggleShowPriceProductCommand { get; private set; }
        public DelegateCommand ToggleShowPricePerUnitCommand { get; private set; }
        public DelegateCommand ToggleShowBillDiscountCommand { get; private set; }

        private DelegateCommand _toggleShowQRCodePromtPayCommand;
        public DelegateCommand ToggleShowQRCodePromtPayCommand =>
            _toggleShowQRCodePromtPayCommand ?? (_toggleShowQRCodePromtPayCommand = new DelegateCommand(OnToggleShowQRCodePromtPay));

        public DelegateCommand ToggleHideZeroPriceOrdersCommand { get; private set; }

        /// <summary>
        /// Flips the QR flag, mirrors it into the SolveNorettings object and into
        /// Utility.Instance.SolveNorettings, then persists the single column through SQLiteHelper
        /// so the choice survives the next dialog open.
        /// </summary>
        private async void OnToggleShowQRCodePromtPay()
        {
            isShowQRCodePromtPay = !isShowQRCodePromtPay;
            SolveNorettings.isShowQRCodePromtPay = isShowQRCodePromtPay;
            Utility.Instance.SolveNorettings = SolveNorettings;
            await SQLiteHelper.Instance.UpdateField("isShowQRCodePromtPay", isShowQRCodePromtPay);
        }

        private DelegateCommand<KeyEventArgs> _keyDownEventCommand;
        public DelegateCommand<KeyEventArgs> KeyDownEventCommand =>
            _keyDownEventCommand ?? (_keyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler));

        /// <summary>
        /// Flips the flag first, because the rebuild reads hideZeroPriceOrders to decide whether to
        /// filter.
        /// </summary>
        private void OnToggleHideZeroPriceOrders()
        {
            hideZeroPriceOrders = !hideZeroPriceOrders;
            UpdateProductsWhenHideZeroPriceOrderChanged();
        }

        /// <summary>
        /// Rebuild the product list when the hide-zero-price toggle changes.
        /// </summary>
        public void UpdateProductsWhenHideZeroPriceOrderChanged()
        {
            if (hideZeroPriceOrders)
            {
                ProductList = Utility.Instance.DeserializeObjectList<Product>(PauseSale.product_list)
                    .Where(p => p.price > 0)
                    .ToList();
            }
            else
            {
                ProductList = Utility.Instance.DeserializeObjectList<Product>(PauseSale.product_list);
            }

            // Recalculates the list with the same member, settings, tax mode and relation price
            // dictionaries that OnDialogOpened used, so filtered lines are priced the same way as
            // the initial preview.
            ShopHelper.Instance.HandleUpdateOrderList(ProductList, PauseSaleMember, SolveNorettings, ShopSetting, isTaxExclusive, RawSummaryReceipt.RelationPriceParentDict, RawSummaryReceipt.RelationPriceDict, true);

            PauseSaleProductList = new ObservableCollection<Product>(ProductList);
        }

        /// <summary>
        /// Show loading overlay on the print preview area.
        /// </summary>
        private void ShowLoading()
        {
            isLoading = true;
        }

        /// <summary>
        /// Hide loading overlay on the print preview area.
        /// </summary>
        private void HideLoading()
        {
            isLoading = false;
        }
        #endregion

        #region Delegate
        /// <summary>
        /// Toggles price display and re-derives the per-unit flag from scratch. When prices are
        /// shown, a single product with stock other than 1 (for example 2) is enough to adopt the
        /// printer's per-unit setting. The choice is saved in application settings, where
        /// OnDialogOpened reads it when no print type is passed.
        /// </summary>
        private void OnToggleShowPriceProduct()
        {
            isShowPriceProduct = !isShowPriceProduct;

            isShowPricePerUnit = false;
            if (isShowPriceProduct)
            {
                // Scans a snapshot of the current preview list, so lines hidden by the zero-price
                // filter do not take part in this check.
                PauseSaleProductList.ToList().ForEach(product =>
                {
                    if (product.stock != 1)
                    {
                        isShowPricePerUnit = isShowPricePerUnitSetting;
                    }
                });
            }
            else
            {
                isShowPricePerUnit = false;
            }



            // Saved immediately, so the last toggle state becomes the default for later dialogs
            // opened without a PrintPauseSaleType.
            Settings.Default.showPricePrintProductPauseSale = isShowPriceProduct;
            Settings.Default.Save();

            SendTrackAnlytics("ShowPriceProduct");
        }

        /// <summary>
        /// Same pattern as the QR toggle: flip, mirror into SolveNorettings and Utility.Instance,
        /// then persist the isShowBillDiscount column.
        /// </summary>
        private async void OnToggleShowBillDiscount()
        {
            isShowBillDiscount = !isShowBillDiscount;
            SolveNorettings.isShowBillDiscount = isShowBillDiscount;
            Utility.Instance.SolveNorettings = SolveNorettings;
            await SQLiteHelper.Instance.UpdateField("isShowBillDiscount", isShowBillDiscount);
        }

        /// <summary>
        /// Selects the printers this dialog prints to and builds one template per printer, in
        /// PrinterList order. A Cashier print uses enabled printers that print receipts, drive a
        /// cash drawer or are the default. Any other type uses enabled pause-sale printers and
        /// falls back to enabled default printers when none exist. With no match, the template list
        /// is empty and the title is unchanged.
        /// </summary>
        private void SetupPauseSaleTemplate()
        {
            var tmpPrintSaleComputerList = new List<Printer>();

            if (PrintPauseSaleType == PrintPauseSaleType.Cashier)
            {
                // - isEnablePrinter == true
                // - AND (isEnableReceipt == true OR isEnableCashDrawer == true OR isDefault == true)
                tmpPrintSaleComputerList = PrinterList.Where(printer =>
                    printer.isEnablePrinter &&
                    (printer.isEnableReceipt ||
                     printer.isEnableCashDrawer ||
                     printer.isDefault)
                ).ToList();
            }
            else
            {
                // - isEnablePrinter == true
                // - AND isEnablePauseSale == true
                // - FALLBACK ถ้าไม่มี → isEnablePrinter == true AND isDefault == true
                tmpPrintSaleComputerList = PrinterList.Where(printer =>
                    printer.isEnablePrinter && printer.isEnablePauseSale
                ).ToList();

                // The fallback applies only to the non-cashier branch. A cashier print with no
                // matching printer keeps an empty list.
                if (tmpPrintSaleComputerList.Count == 0)
                {
                    tmpPrintSaleComputerList = PrinterList.Where(printer =>
                        printer.isEnablePrinter && printer.isDefault
                    ).ToList();
                }
            }

            var tmpPauseSaleTemplates = new List<ReceiptTemplate>();
            // GetReceiptTemplate also updates the preview font properties when a printer is a
            // default. If more than one selected printer is a default, the last one in this loop
            // wins.
            tmpPrintSaleComputerList.ForEach(printer =>
            {
                var template = GetReceiptTemplate(printer);
                tmpPauseSaleTemplates.Add(template);
            });

            // Only the first selected printer names the dialog title and decides which field is
            // shown first in the preview.
            var printerSetting = tmpPrintSaleComputerList.FirstOrDefault();
            if (printerSetting != null)
            {
                Title = Title + " - จากเครื่องพิมพ์ " + printerSetting.PrinterName;
                PreviewPrintPauseSaleFirstPosition = printerSetting.PrintPauseSaleFirstPosition;
            }

            PauseSaleTemplates = new ObservableCollection<ReceiptTemplate>(tmpPauseSaleTemplates);
        }

        /// <summary>
        /// Converts a printer's relative font offsets and width setting into absolute sizes.
        /// Printers with PrinterType 0 or 3 use base 19 with width 360 and scale 2 when PrintWidth
        /// is 0, or base 34 with doubled offsets, width 720 and scale 2.5 otherwise. Example:
        /// PrintWidth 0 and HeaderFontSize 2 gives a header of 21; a non-zero PrintWidth gives 34 +
        /// 4 = 38. Other types use bases 10 or 13 with halved offsets and take their width from
        /// PrintScaleAllDevice.
        /// </summary>
        private ReceiptTemplate GetReceiptTemplate(Printer printer)
        {
            var receiptWidth = 0;
            var receiptHeaderFontSize = 0.00;
            var receiptSummaryFontSize = 0.00;
            var headerFontSize = 0.00;
            var orderFontSize = 0.00;
            var summaryFontSize = 0.00;
            var grandTotalFontSize = 0.00;
            var footerFontSize = 0.00;
            var scale = 0.0;

            // Calculate header image size based on printer setting
            var headerImageSizePercent = printer.HeaderImageSize == 0 ? 100.0 : printer.HeaderImageSize;

            // Only a default printer drives the on-screen preview. Grand total starts from base 25
            // but reuses the summary offset, and Math.Max keeps each size at least 1, so an offset
            // of -25 yields 1 instead of a negative font size.
            if (printer.isDefault)
            {
                PreviewHeaderFontSize = Math.Max(1, 19 + printer.HeaderFontSize);
                PreviewOrderFontSize = Math.Max(1, 19 + printer.OrderFontSize);
                PreviewSummaryFontSize = Math.Max(1, 19 + printer.SummaryFontSize);
                PreviewGrandTotalFontSize = Math.Max(1, 25 + printer.SummaryFontSize);
                PreviewFooterFontSize = Math.Max(1, 19 + printer.FooterFontSize);
                FontWeight = printer.FontWeight;
                ReceiptSize = printer.ReceiptSize;
                ToppingLayout = printer.ToppingLayout;
                // Calculate default header image size for print preview (not printer modal)
                PreviewHeaderImageSize = Convert.ToDouble(360) * (headerImageSizePercent / 100.0);
            }

            if (printer.PrinterType == 0 || printer.PrinterType == 3)
            {
                if (printer.PrintWidth == 0)
                {
                    receiptSummaryFontSize = (double)19;
                    receiptHeaderFontSize = (double)25;

                    headerFontSize = 19 + printer.HeaderFontSize;
                    orderFontSize = 19 + printer.OrderFontSize;
                    summaryFontSize = 19 + printer.SummaryFontSize;
                    grandTotalFontSize = 25 + printer.SummaryFontSize;
                    footerFontSize = 19 + printer.FooterFontSize;
                    receiptWidth = 360;
                    scale = 2;
                }
                else
                {
                    receiptSummaryFontSize = (double)34;
                    receiptHeaderFontSize = (double)40;
                    headerFontSize = 34 + printer.HeaderFontSize * 2;
                    orderFontSize = 34 + printer.OrderFontSize * 2;
                    summaryFontSize = 34 + printer.SummaryFontSize * 2;
                    grandTotalFontSize = 40 + printer.SummaryFontSize * 2;
                    footerFontSize = 34 + printer.FooterFontSize * 2;
                    receiptWidth = 720;
                    scale = 2.5;
                }
            }
            else
            {
                if (printer.PrintWidth == 0)
                {
                    receiptSummaryFontSize = (double)10;
                    receiptHeaderFontSize = (double)15;
                    headerFontSize = 10 + printer.HeaderFontSize / 2;
                    orderFontSize = 10 + printer.OrderFontSize / 2;
                    summaryFontSize = 10 + printer.SummaryFontSize / 2;
                    grandTotalFontSize = 15 + printer.SummaryFontSize / 2;
                    footerFontSize = 10 + printer.FooterFontSize / 2;
                    scale = 1;
                }
                else
                {
                    receiptSummaryFontSize = (double)13;
                    receiptHeaderFontSize = (double)19;
                    headerFontSize = 13 + printer.HeaderFontSize / 2;
                    orderFontSize = 13 + printer.OrderFontSize / 2;
                    summaryFontSize = 13 + printer.SummaryFontSize / 2;
                    grandTotalFontSize = 19 + printer.SummaryFontSize / 2;
                    footerFontSize = 13 + printer.FooterFontSize / 2;
                    scale = 1.5;
                }

                // int.Parse throws on text that is not an integer. The exception leaves
                // SetupPauseSaleTemplate, so no templates are published for that call.
                receiptWidth = int.Parse(printer.PrintScaleAllDevice);
            }
            // FontSizeScale multiplies only these two base sizes, not the per-section sizes above.
            // For example 19 × 1.5 gives 28.5.
            receiptSummaryFontSize *= printer.FontSizeScale;
            receiptHeaderFontSize *= printer.FontSizeScale;

            // Packs the computed sizes and the printer's display flags into one template.
            // VatLayout is read from ShopSetting, so the shop settings must be loaded before this
            // runs.
            var receiptTemplate = new ReceiptTemplate
            {
                CategorizedPrintings = printer.SpecificPrintingCatelgoies,
                ReceiptWidth = receiptWidth,
                HeaderImageSize = Convert.ToDouble(receiptWidth) * (headerImageSizePercent / 100.0),
                PrinterName = printer.PrinterName,
                PrinterType = printer.PrinterType,
                PrintWidth = printer.PrintWidth,
                ReceiptFontSize = receiptSummaryFontSize,
                isEnableNameMultipleLine = printer.isEnableNameMultipleLine,
                WhiteSpaceFooterReceipt = printer.WhiteSpaceFooterReceipt,
                WhiteSpaceHeaderReceipt = printer.WhiteSpaceHeaderReceipt,
                FontWeight = printer.FontWeight,
                ReceiptSize = printer.ReceiptSize,
                ToppingLayout = printer.ToppingLayout,
                isEnablePricePerUnit = printer.isEnablePricePerUnit,
                isEnableDiscountPerUnit = printer.isEnableDiscountPerUnit,
                isShowCopiedText = printer.isShowCopiedText,
                isShowNumberCopiedText = printer.isShowNumberCopiedText,
                ReceiptSummaryFontSize = receiptHeaderFontSize,
                HeaderFontSize = headerFontSize,
                OrderFontSize = orderFontSize,
                SummaryFontSize = summaryFontSize,
                GrandTotalFontSize = grandTotalFontSize,
                FooterFontSize = footerFontSize,
                ScaleCheckbox = scale,
                PrintPauseSaleFirstPosition = printer.PrintPauseSaleFirstPosition,
                VatLayout = ShopSetting.vat_layout,
                isEnableShopName = printer.isEnableShopName,
                isEnableNoteBill = printer.isEnableNoteBill,
                isEnableReceiptNoteRestaurant = printer.isEnableReceiptNoteRestaurant,
                isEnableReceiptShopNameRestaurant = printer.isEnableReceiptShopNameRestaurant,
                isShowBarcodeInOrderReceipt = printer.isShowBarcodeInOrderReceipt,
                isShowOrderDivider = printer.isShowOrderDivider,
                isShowAbbreviateMemberName = printer.isShowAbbreviateMemberName,
            };
            return receiptTemplate;
        }

        /// <summary>
        /// Uses trailing debounce (immediate: false), so the print starts only after 300 ms pass
        /// without another request. Several quick calls from the button or the automatic paths
        /// produce a single TryPrintOrderListOffScreen.
        /// </summary>
        private void OnPrintOrderListOffScreen()
        {
            // ✅ Debounce — กัน print 2 ครั้งเวลาผู้ใช้กดรัว ๆ ภายใน 300ms
            printOrderDT.Debounce(() => TryPrintOrderListOffScreen(), TimeSpan.FromMilliseconds(300), immediate: false);
        }

        /// <summary>
        /// Printer history (log-printer.txt) and error (error.txt) loggers, shared by all instances.
        /// </summary>
        private static Serilog.Core.Logger _sharedPrinterLogger;
        private static Serilog.Core.Logger _sharedErrorLogger;

        /// <summary>
        /// Creates the printer history logger once per process and returns the same instance
        /// afterwards. It writes to a Logs folder under LocalApplicationData, starts a new file
        /// daily, keeps 14 files and caps each at 1 GiB. shared: true lets several processes append
        /// to the same file.
        /// </summary>
        private static Serilog.Core.Logger BuildPrinterHistoryLogger()
        {
            if (_sharedPrinterLogger != null) return _sharedPrinterLogger;
            var logsDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OBLAREX", "Logs");
            _sharedPrinterLogger = new Serilog.LoggerConfiguration()
                .WriteTo.File(
                    System.IO.Path.Combine(logsDir, "log-printer.txt"),
                    rollingInterval: Serilog.RollingInterval.Day,
                    retainedFileCountLimit: 14,
                    fileSizeLimitBytes: 1_073_741_824,
                    shared: true,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Message:lj}{NewLine}"
                ).CreateLogger();
            return _sharedPrinterLogger;
        }

        /// <summary>
        /// Same lazy single-instance pattern and retention as the history logger, but its template
        /// adds the time zone, the level and the exception text, so error.txt carries stack traces.
        /// </summary>
        private static Serilog.Core.Logger BuildPrinterErrorLogger()
        {
            if (_sharedErrorLogger != null) return _sharedErrorLogger;
            var logsDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OBLAREX", "Logs");
            _sharedErrorLogger = new Serilog.LoggerConfiguration()
                .WriteTo.File(
                    System.IO.Path.Combine(logsDir, "error.txt"),
                    rollingInterval: Serilog.RollingInterval.Day,
                    retainedFileCountLimit: 14,
                    fileSizeLimitBytes: 1_073_741_824,
                    shared: true,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"
                ).CreateLogger();
            return _sharedErrorLogger;
        }

        /// <summary>
        /// Runs one print attempt. It fills a PrintJobLogger with sale name, type, counts, product
        /// summary and staff, decides the copy flag, builds the request and awaits the print
        /// service. On failure it restores readiness, logs the error and shows an alert instead of
        /// rethrowing.
        /// </summary>
        private async Task TryPrintOrderListOffScreen()
        {
            isPrinterReady = false;

            try
            {
                // Blank or missing sale names are logged as "-". Otherwise the name is prefixed
                // with "#".
                var pauseSaleName = PauseSaleForPrint != null && !string.IsNullOrWhiteSpace(PauseSaleForPrint.name)
                    ? $"#{PauseSaleForPrint.name}"
                    : "-";
                var logger = new PrintJobLogger(pauseSaleName, "OrderList");
                logger.SetPrintType(PrintPauseSaleType.ToString());
                // Null-conditional fallbacks let logging proceed with 0 products and 0 total when
                // no pause sale was loaded. The request below still needs PauseSaleProductList to
                // be non-null.
                logger.SetTransactionInfo(PauseSaleProductList?.Count ?? 0, PauseSaleForPrint?.total ?? 0);
                logger.SetProductSummary(OrderListPrintService.BuildProductSummary(PauseSaleProductList?.ToList()));
                logger.SetStaffName(OrderListPrintService.BuildStaffName(PauseSaleStaff));

                // Copy logic, traced: a cashier print is never a copy. For other types, the first
                // print makes the counter 1, so it is not a copy and the counter is 0. The second
                // makes it 2, so it is a copy numbered 1. A reprint starts at 1, so even its first
                // print is a copy numbered 1.
                _printCount++;
                var isReceiptCopied = _printCount > 1 && PrintPauseSaleType != PrintPauseSaleType.Cashier;
                var printCounter = isReceiptCopied ? _printCount - 1 : 0;

                // Sends the clone with the extended note and a snapshot of the preview list. The
                // preview list already reflects the zero-price toggle through
                // UpdateProductsWhenHideZeroPriceOrderChanged. QRCodePromtPayImage is null when no
                // PromptPay number exists or generation failed.
                var request = new Model.OrderListPrintRequest
                {
                    PauseSale = PauseSaleForPrint,
                    ProductList = PauseSaleProductList.ToList(),
                    PrintType = PrintPauseSaleType,
                    isShowPriceProduct = isShowPriceProduct,
                    isShowPricePerUnit = isShowPricePerUnit,
                    isShowDiscountPerUnit = isShowDiscountPerUnit,
                    isShowBillDiscount = isShowBillDiscount,
                    isShowQRCodePromtPay = isShowQRCodePromtPay,
                    hideZeroPriceOrders = false,
                    isForcePrint = false,
                    isReceiptCopied = isReceiptCopied,
                    PrintCounter = printCounter,
                    QRCodePromtPayImage = QRCodePromtPayImage,
                    Logger = logger,
                };

                // Create the print service once per dialog instance.
                if (_orderListPrintService == null)
                {
                    // HandlePrinterConnectionErrorAsync is passed as the service's error callback,
                    // so connection failures turn into a retry dialog owned by this view model.
                    _orderListPrintService = new OrderListPrintService(
                        logError: BuildPrinterErrorLogger(),
                        logPrinter: BuildPrinterHistoryLogger(),
                        handlePrinterError: HandlePrinterConnectionErrorAsync);
                }

                // Completes only after every printer has been handled, including any retry dialogs
                // the user answers, because HandlePrinterConnectionErrorAsync awaits the user's
                // choice.
                await _orderListPrintService.PrintOrderListOffScreenAsync(
                    request,
                    PrinterList,
                    ShopSetting,
                    SolveNorettings,
                    RawSummaryReceipt,
                    TemplatePauseSale,
                    Utility.Instance.BankAccountDefault);

                isPrinterReady = true;
                // Closing happens only after a print that did not throw. The catch path leaves the
                // dialog open for another attempt.
                if (isPrintAndClose)
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                }
            }
            catch (Exception ex)
            {
                // Readiness is restored before the alert so the user can print again. _printCount
                // has already been incremented, so the next attempt of a non-cashier type counts
                // as a copy.
                isPrinterReady = true;
                Log.Error(ex, "PrintOrderListOffScreen Failed: {Message}", ex.Message);
                ShowAlertDialog("พิมพ์รายการสินค้าไม่สำเร็จ - กรุณาลองพิมพ์ใหม่อีกครั้ง", "ไม่สามารถพิมพ์รายการสินค้าได้: " + ex.Message);
            }
        }

        /// <summary>
        /// Also reached by the Escape key through KeyDownEventHandler.
        /// </summary>
        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// ✅ Printer Connection Error Dialog
        ///
        /// แสดง dialog เมื่อพิมพ์ไม่สำเร็จ (เชื่อมต่อเครื่องพิมพ์ไม่ได้)
        /// User เลือก "ลองใหม่" → retry print เดิม / "ยกเลิก" → จบ flow
        /// </summary>
        private async Task HandlePrinterConnectionErrorAsync(Printer printer, Func<Task> retryAction, string actionType, PrintJobLogger logger = null, string receiptInfo = null)
        {
            // ✅ Early return — printer หรือ retryAction null ก็ return ทันที
            if (printer == null || retryAction == null)
                return;

            // Completed only from NotifyPrinterError's callback, with the user's choice or with an
            // exception raised inside that callback.
            var tcs = new TaskCompletionSource<bool>();

            // The message lists the printer name and, when given, the receipt info on an indented
            // second line.
            var tmpMessage = "- " + printer.PrinterName;
            if (!string.IsNullOrEmpty(receiptInfo))
            {
                tmpMessage += $"\n  {receiptInfo}";
            }
            var message = $"เชื่อมต่อเครื่องพิมพ์ไม่ได้:\n{tmpMessage}\n\nต้องการลองใหม่อีกครั้งหรือไม่";

            // Dialog creation runs on the application dispatcher because it touches UI objects.
            // The method then waits on the completion source, not on the dispatcher call.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                NotifyPrinterError(tcs, printer, retryAction, actionType, logger, receiptInfo, message));

            await tcs.Task;
        }

        /// <summary>
        /// Shows the Yes/No dialog. Yes counts a manual retry, waits 200 ms for the popup to close,
        /// reruns the print with automatic retry suppressed, and on another failure opens a new
        /// dialog through HandlePrinterConnectionErrorAsync. No records a user cancellation on the
        /// logger. Either way the completion source gets the choice, or an exception if the
        /// callback itself throws.
        /// </summary>
        private void NotifyPrinterError(TaskCompletionSource<bool> tcs, Printer printer, Func<Task> retryAction, string actionType, PrintJobLogger logger, string receiptInfo, string message)
        {
            Utility.Instance.ShowConfirmDialog(
                    header: "เชื่อมต่อเครื่องพิมพ์ไม่ได้",
                    content: message,
                    yesButton: "Yes".Translate(),
                    noButton: "No".Translate(),
                    identifier: PRINT_PAUSE_SALE_DIALOG_HOST,
                    callback: async result =>
                    {
                        try
                        {
                            if (result)
                            {
                                // ✅ 2-tier counter: แยก manual retry ลง Manual.RetryCount
                                logger?.IncrementManualRetry();

                                // ⏳ ให้ popup dialog ปิดก่อน
                                await Task.Delay(200);
                                // Tracks failure outside the try so the follow-up dialog opens
                                // after SkipAutoRetry has been reset in finally.
                                var retryFailed = false;
                                // ✅ ให้ nested retry รู้ว่ามาจาก dialog — อย่า recurse ซ้ำ (กัน dialog เด้งซ้อน)
                                RawPrinterHelper.SkipAutoRetry.Value = true;
                                try
                                {
                                    await retryAction();
                                }
                                catch (Exception retryEx)
                                {
                                    Log.Error(retryEx, "PrintPauseSale retry failed: {Printer}", printer.PrinterName);
                                    logger?.SetError(retryEx.Message);
                                    retryFailed = true;
                                }
                                finally
                                {
                                    // Reset even when the retry throws, so later prints outside
                                    // this dialog path get automatic retry again.
                                    RawPrinterHelper.SkipAutoRetry.Value = false;
                                }
                                if (retryFailed)
                                {
                                    // Each failed retry nests another dialog. This outer
                                    // completion source is set only after the inner chain
                                    // finishes, so the print service stays paused until the user
                                    // succeeds or cancels.
                                    await HandlePrinterConnectionErrorAsync(printer, retryAction, actionType, logger, receiptInfo);
                                }
                            }
                            else
                            {
                                logger?.SetError("user cancelled retry");
                            }
                            // TrySetResult avoids an exception if the source was already
                            // completed.
                            tcs.TrySetResult(result);
                        }
                        catch (Exception ex)
                        {
                            // Faulting the source rethrows the exception at the await in
                            // HandlePrinterConnectionErrorAsync, which returns it to the print
                            // service.
                            tcs.TrySetException(ex);
                        }
                    });
        }

        /// <summary>
        /// Escape closes the dialog with Cancel. Other keys are ignored.
        /// </summary>
        private void KeyDownEventHandler(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                OnCancel();
            }
        }
        #endregion

        #region Method
        /// <summary>
        /// Not awaited, so the caller continues while the alert is shown on the print dialog host.
        /// </summary>
        private void ShowAlertDialog(string title, string content)
        {
            Utility.Instance.ShowAlertDialogAsync(title, content, "", PRINT_PAUSE_SALE_DIALOG_HOST, null);
        }
        /// <summary>
        /// Sends an analytics event named after this view with the given action. It is used by the
        /// price toggle.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("PrintPauseSaleView", new Dictionary<string, string>
          {
              {"EventAction", eventAction},
          });
        }
        /// <summary>
        /// Sends the "Navigate" action once each time the dialog finishes opening without an
        /// exception.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("PrintPauseSaleView", new Dictionary<string, string>
          {
              {"EventAction", "Navigate"},
          });
        }
        #endregion

        #region IDialogAware
        public event Action<IDialogResult> RequestClose;
        /// <summary>
        /// The dialog can always be closed. Nothing vetoes closing during a running print.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Entry point when Prism shows the dialog. It raises the loading overlay and then does the
        /// main setup on the dispatcher: settings, printers, template, totals, product lines and
        /// flags. It schedules the deferred template/QR/auto-print step and can also start
        /// PrintAuto. PauseSale, RawSummaryReceipt and ShopSetting are dereferenced unconditionally
        /// further down. If they are missing, the resulting exception lands in the catch and is
        /// shown as an alert.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            // A reprint starts the counter at 1, so TryPrintOrderListOffScreen marks even the
            // first non-cashier print as a copy.
            _printCount = parameters.ContainsKey("isReprint") && parameters.GetValue<bool>("isReprint") ? 1 : 0;
            try
            {
                ShowLoading();
                // InvokeAsync with a Func<Task> yields an operation whose result is the lambda's
                // Task. The first await gets that Task and the second waits for the async body to
                // finish, so its exceptions reach the catch below.
                await await System.Windows.Application.Current.Dispatcher.InvokeAsync(new Func<Task>(async () =>
                {
                if (parameters.ContainsKey("Title"))
                {
                    Title = parameters.GetValue<string>("Title");
                }

                SolveNorettings = Utility.Instance.SolveNorettings;

                // The view source exists only if the view assigned it. Products are sorted by
                // group, then by order, and the order direction is descending when SortOrderInCart
                // is "Up".
                if (PauseSaleProductListViewSource != null)
                {
                    PauseSaleProductListViewSource.SortDescriptions.Clear();
                    PauseSaleProductListViewSource.SortDescriptions.Add(new SortDescription("sequence_group", ListSortDirection.Ascending));
                    PauseSaleProductListViewSource.SortDescriptions.Add(new SortDescription("sequence_order", SolveNorettings.SortOrderInCart.Equals("Up") ? ListSortDirection.Descending : ListSortDirection.Ascending));
                }

                // Printers are loaded before anything reads PrinterList, both here and in the
                // deferred SetupPauseSaleTemplate.
                PrinterList = await SQLiteHelper.Instance.GetPrinterAllAsync();

                TemplatePauseSale = await SQLiteHelper.Instance.GetTemplatePauseSale();
                QueuePauseSalePrefix = SolveNorettings.QueuePausePrefix;

                isShowBillDiscount = SolveNorettings.isShowBillDiscount;
                isShowQRCodePromtPay = SolveNorettings.isShowQRCodePromtPay;
                // Scales a base of 250 by the barcode scale setting, truncated by the int cast.
                // For example 1.23 gives 307.5, stored as 307.
                PropmtPayQRCodeHeight = (int)(SolveNorettings.ScaleBarcodeInReceipt * 250);

                if (parameters.ContainsKey("RawSummaryReceipt"))
                {
                    RawSummaryReceipt = parameters.GetValue<RawSummaryReceipt>("RawSummaryReceipt");
                    // ShopSetting comes only from the receipt parameter. Every later VAT, layout
                    // and template step depends on it.
                    ShopSetting = RawSummaryReceipt.ShopSetting;
                }

                // Calculate VAT percentage for display (e.g., 7 for 7%)
                VatPercentDisplay = GetVatRate() * 100;

                if (parameters.ContainsKey("PauseSale"))
                {
                    PauseSale = parameters.GetValue<PauseSale>("PauseSale");
                    // The clone is made before any note edits below, so PauseSale keeps its
                    // original note for the title logic further down.
                    PauseSaleForPrint = ObjectCopier.Clone(PauseSale);

                    if (parameters.ContainsKey("PrintPauseSaleType"))
                    {
                        PrintPauseSaleType = parameters.GetValue<PrintPauseSaleType>("PrintPauseSaleType");

                        // Only a Cashier print shows prices by default. Other print types start
                        // with prices hidden.
                        isShowPriceProduct = PrintPauseSaleType == PrintPauseSaleType.Cashier;

                        // For restaurant mode, add the main printer's table/time details to the bill note
                        if (isShowPriceProduct && SolveNorettings.isEnableRestaurant && SolveNorettings.ModeType.Equals("Restaurant"))
                        {
                            // Get main printer (isEnablePrinter == true && (isEnableReceipt == true || isDefault == true))
                            var mainPrinter = PrinterList.Where(printer =>
                                printer.isEnablePrinter &&
                                (printer.isEnableReceipt || printer.isDefault)
                            ).FirstOrDefault();

                            // Use main printer's values
                            var isEnableReceiptNoteRestaurant = mainPrinter != null ? mainPrinter.isEnableReceiptNoteRestaurant : true;
                            // createAt is parsed with the current culture and formatted as 24-hour
                            // time with en-US conventions.
                            var createTime = DateTime.Parse(PauseSaleForPrint.createAt).ToString("HH:mm:ss", new System.Globalization.CultureInfo("en-US"));
                            var serviceTime = Utility.Instance.GetDurationBetweenDateTime(DateTime.Parse(PauseSaleForPrint.createAt), DateTime.Now);
                            // A note counts as dine-in when it equals one of two fixed labels or
                            // the template's first quick note. Only then are the time and guest
                            // lines appended.
                            var isForStore = PauseSaleForPrint.note.Equals("At Store") || PauseSaleForPrint.note.Equals("ทานที่ร้าน") || PauseSaleForPrint.note.Equals(TemplatePauseSale.quick_note_one.value);
                            var createTimeText = isForStore ? $" \n{TemplatePauseSale.create_time.value}: {createTime} \n{TemplatePauseSale.service_time.value}: {serviceTime}\n{PauseSaleForPrint.customer_amount} ท่าน" : "";
                            // Example: note "At Store", table label "Table", name "5", increment 2
                            // gives "At Store | Table 5 #2" followed by the time lines.
                            PauseSaleForPrint.note = isEnableReceiptNoteRestaurant
                                    ? $"{PauseSaleForPrint.note} | {TemplatePauseSale.table.value} {PauseSaleForPrint.name} #{PauseSaleForPrint.increment_number}{createTimeText}"
                                    : $"{PauseSaleForPrint.note}";
                        }
                    }
                    else
                    {
                        // Without an explicit print type, the last saved state of the price toggle
                        // is used.
                        isShowPriceProduct = Settings.Default.showPricePrintProductPauseSale;
                    }

                    // For a time-limited buffet, the end time is added to the printed note.
                    // Example: created at 18:30 with a 90-minute limit appends 20:00.
                    if (PauseSaleForPrint.buffetTableTimeLimit > 0)
                    {
                        var eatingEndTimeDate = DateTime.Parse(PauseSaleForPrint.createAt);
                        eatingEndTimeDate = eatingEndTimeDate.AddMinutes(PauseSaleForPrint.buffetTableTimeLimit);
                        var eatingEndTime = eatingEndTimeDate.ToString("HH:mm", new System.Globalization.CultureInfo("en-US"));
                        PauseSaleForPrint.note += $"\nจำกัดเวลาถึง: {eatingEndTime}";
                    }

                    isEnableAvoidVat = PauseSale.enable_avoid_vat;
                    // Tax-exclusive mode needs a VAT-registered shop, prices without tax, and a
                    // sale not flagged to avoid VAT. Any one missing gives false.
                    isTaxExclusive = ShopSetting.register_vat && !ShopSetting.product_tax_inclusive && !isEnableAvoidVat;

                    PauseSaleMember = Utility.Instance.DeserializeObject<Member>(PauseSale.member);

                    // The actual staff detail is preferred. The bill's staff is used only when
                    // that detail deserializes to null.
                    var actualStaff = Utility.Instance.DeserializeObject<Staff>(PauseSale.actual_staff_detail);
                    var pauseSaleBillStaff = Utility.Instance.DeserializeObject<Staff>(PauseSale.staff);
                    PauseSaleStaff = actualStaff ?? pauseSaleBillStaff;
                }

                if (parameters.ContainsKey("isPrintAndClose"))
                {
                    isPrintAndClose = parameters.GetValue<bool>("isPrintAndClose");
                }

                isEnableRestaurant = SolveNorettings.isEnableRestaurant;

                // Read from the original PauseSale, not the clone.
                InCrementNumberPauseSale = PauseSale.increment_number;
                QueueNumberPauseSale = PauseSale.queue_number;

                // The edit prefix appears only on unpriced prints of a sale whose increment number
                // is above 1. For example, increment 3 on a kitchen print starts the title with
                // the template's edit label.
                var edit = (!isShowPriceProduct && InCrementNumberPauseSale > 1) ? $"{TemplatePauseSale.edit.value} " : "";

                // Restaurant titles: unpriced prints put the table in TableName, priced prints put
                // it as a new line in the title. Take-home notes clear both. A note matching
                // neither list keeps the first assignment, which equals the dine-in values. An
                // empty note uses the pause-sale title with the name instead of the restaurant
                // title.
                if (isEnableRestaurant && SolveNorettings.ModeType.Equals("Restaurant"))
                {
                    // An increment number of 0 or less adds no "#" suffix to the title.
                    var invoiceNumber = InCrementNumberPauseSale > 0 ? $" #{InCrementNumberPauseSale}" : "";
                    TableName = isShowPriceProduct ? "" : $"{TemplatePauseSale.table.value} {PauseSale.name}";
                    var receiptTableTitle = isShowPriceProduct ? $"\n{TemplatePauseSale.table.value} {PauseSale.name}" : "";

                    // นั่งที่ร้าน: หรือระบุโต๊ะเลข (table_no > 0)
                    // สั่งกลับบ้าน:  สั่งกลับบ้าน หรือ ซื้อกลับ
                    if (PauseSale.note.Equals("At Store") || PauseSale.note.Equals("ทานที่ร้าน") || PauseSale.note.Equals(TemplatePauseSale.quick_note_one.value) || PauseSale.table_no > 0)
                    {
                        TableName = isShowPriceProduct ? "" : $"{TemplatePauseSale.table.value} {PauseSale.name}";
                        receiptTableTitle = isShowPriceProduct ? $"\n{TemplatePauseSale.table.value} {PauseSale.name}" : "";
                    }
                    else if (PauseSale.note.Equals("Take Home") || PauseSale.note.Equals("สั่งกลับบ้าน") || PauseSale.note.Equals(TemplatePauseSale.quick_note_two.value))
                    {
                        TableName = "";
                        receiptTableTitle = "";
                    }

                    TitlePauseSale = string.IsNullOrWhiteSpace(PauseSale.note) ? $"{edit}{TemplatePauseSale.pause_sale_title.value} {PauseSale.name}{invoiceNumber}" : $"{edit}{TemplatePauseSale.restaurant_title.value}{invoiceNumber}{receiptTableTitle}";
                }
                else
                {
                    TitlePauseSale = $"{edit}{TemplatePauseSale.pause_sale_title.value} {PauseSale.name}";
                }

                // The full product list from JSON. The zero-price filter is not applied at open
                // time.
                ProductList = Utility.Instance.DeserializeObjectList<Product>(PauseSale.product_list);

                // Collects automatic promotions for these products and restores any coupons stored
                // on the sale into couponPromotions. Both lists feed the summary below and the
                // displayed discount list.
                var promotions = ShopHelper.Instance.GetDiscountPromotionList(RawSummaryReceipt.Promotions, ProductList);
                var couponPromotions = new List<DiscountExtra>();
                ShopHelper.Instance.HandleRestoreDiscountCoupon(
                    PauseSale.discount_coupon,
                    RawSummaryReceipt.Promotions,
                    couponPromotions,
                    new Dictionary<string, string>());

                // These receipt members are overwritten with the pause sale's values, so later
                // recalculations, such as the hide-zero toggle, read this sale's data from
                // RawSummaryReceipt.
                RawSummaryReceipt.Member = PauseSaleMember;
                RawSummaryReceipt.Orders = ProductList;
                RawSummaryReceipt.isUseServiceCharge = PauseSale.is_use_service_charge;
                RawSummaryReceipt.isEnableAvoidVat = PauseSale.enable_avoid_vat;
                RawSummaryReceipt.MerchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(PauseSale.merchant_fee);
                RawSummaryReceipt.DiscountBillType = PauseSale.discount_type;
                RawSummaryReceipt.DiscountBillValue = PauseSale.discount_rate;
                RawSummaryReceipt.UsePointValue = PauseSale.use_point_value;
                RawSummaryReceipt.DiscountPointValue = PauseSale.discount_point;

                // Recomputes the raw summary from the sale, products, promotions, coupons and
                // merchant fees. The service-charge flag is set again on the result right after.
                var rawSummary = ShopHelper.Instance.GetRawSummaryReceipt(PauseSale, ProductList, RawSummaryReceipt.Promotions, couponPromotions, RawSummaryReceipt.SolveNorettings, RawSummaryReceipt.ShopSetting, false, RawSummaryReceipt.RelationPriceParentDict, RawSummaryReceipt.RelationPriceDict, RawSummaryReceipt.MerchantFeeList, RawSummaryReceipt.MerchantFee);
                rawSummary.isUseServiceCharge = PauseSale.is_use_service_charge;

                var summary = ShopHelper.Instance.GetSummaryReceipt(rawSummary);

                // subTotal is the amount excluding VAT and grandTotal the amount including VAT, as
                // reported by the summary.
                var subTotal = summary.SubTotalExcludeVat;
                var grandTotal = summary.SubTotalIncludeVat;

                DiscountPromotions.Clear();
                DiscountPromotions.AddRange(promotions);
                DiscountPromotions.AddRange(couponPromotions);

                SubTotalExcludeVatValue = subTotal;
                // Stored as an absolute value, so a negative summary amount is shown as positive.
                GrandTotalBeforeTax = Math.Abs(grandTotal);

                if (PauseSale.service_charge_total > 0)
                {
                    TotalBeforeDiscountForPauseSale = PauseSale.before_service_charge.Addition(PauseSale.discount_all).ToDouble();
                }
                else if (isTaxExclusive && ShopSetting.vat_layout == 2)
                {
                    TotalBeforeDiscountForPauseSale = grandTotal.Addition(subTotal).Addition(PauseSale.discount_all).ToDouble();
                }
                else
                {
                    TotalBeforeDiscountForPauseSale = PauseSale.total.Addition(PauseSale.discount_all).ToDouble();
                }

                // VAT layout 2 shows the sum of the excluding- and including-VAT amounts. Other
                // layouts show the stored sale total.
                if (ShopSetting.vat_layout == 2)
                {
                    SubTotalAll = subTotal.Addition(grandTotal).ToDouble();
                }
                else
                {
                    SubTotalAll = PauseSale.total;
                }

                // Prefers the VAT-excluded rounding amount whenever it is non-zero. The merchant
                // fee display below follows the same rule.
                RoundingAmountDisplayForPauseSale = PauseSale.rounding_amount_exclude_vat != 0 ? PauseSale.rounding_amount_exclude_vat : PauseSale.rounding_amount;
                MerchantFeeForPauseSale = Utility.Instance.DeserializeObject<MerchantFeeData>(PauseSale.merchant_fee);
                MerchantFeeDisplayForPauseSale = PauseSale.merchant_fee_total_exclude_vat != 0 ? PauseSale.merchant_fee_total_exclude_vat : PauseSale.merchant_fee_total;

                var decimalPlace = Utility.Instance.ShopCurrency.decimal_places;
                TaxVat = PauseSale.total_vat;

                // Reset before the product loop, which turns it on again only when prices are
                // shown and a product's stock differs from 1.
                isShowPricePerUnit = false;

                // Per-receipt flags come from the first enabled default printer. Without one, a
                // fresh Printer supplies its default flag values.
                var printerSetting = PrinterList.Where(printer =>
                    printer.isEnablePrinter && printer.isDefault
                ).FirstOrDefault();

                var printerConfig = printerSetting ?? new Printer();
                isShowPricePerUnitSetting = printerConfig.isEnablePricePerUnit;
                isShowDiscountPerUnit = printerConfig.isEnableDiscountPerUnit;
                isShowBarcodeInOrderReceipt = printerConfig.isShowBarcodeInOrderReceipt;
                isShowOrderDivider = printerConfig.isShowOrderDivider;
                isShowAbbreviateMemberName = printerConfig.isShowAbbreviateMemberName;
                isShowCopiedText = printerConfig.isShowCopiedText;
                isShowNumberCopiedText = printerConfig.isShowNumberCopiedText;
                isEnableShopName = printerConfig.isEnableShopName;
                isEnableNoteBill = printerConfig.isEnableNoteBill;
                isEnableReceiptShopNameRestaurant = printerConfig.isEnableReceiptShopNameRestaurant;
                isEnableReceiptNoteRestaurant = printerConfig.isEnableReceiptNoteRestaurant;
                VatLayout = ShopSetting.vat_layout;

                // Each product is recalculated by ShopHelper against the whole list, the member,
                // the tax mode and the relation price dictionaries before the preview list is
                // built.
                ProductList.ForEach(product =>
                {
                    if (product.stock != 1 && isShowPriceProduct)
                    {
                        isShowPricePerUnit = isShowPricePerUnitSetting;
                    }

                    var member = Utility.Instance.DeserializeObject<Member>(PauseSale.member);
                    ShopHelper.Instance.HandleUpdateOrder(product, ProductList, member, SolveNorettings, ShopSetting, isTaxExclusive, RawSummaryReceipt.RelationPriceParentDict, RawSummaryReceipt.RelationPriceDict, true);
                });

                PauseSaleProductList = new ObservableCollection<Product>(ProductList);
                // timestamp is parsed with the current culture and shown as day/month/year with
                // 24-hour time.
                ReceiptDateTime = DateTime.Parse(PauseSale.timestamp).ToString("dd/MM/yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-US"));

                isEnableQueuePauseSale = SolveNorettings.isEnableQueuePauseSale;
                // Without extra settings, the queue barcode stays hidden.
                showQueueBarCodeInOrderReceipt = SolveNorettings.ExtraSettingsObj != null ? SolveNorettings.ExtraSettingsObj.showQueueBarCodeInOrderReceipt : false;

                // Deferred so the view can finish loading before templates are built. It builds
                // printer templates, refreshes the preview list, generates the QR image when a
                // default bank account has a PromptPay number, clears the loading overlay and, if
                // requested, starts an automatic print that closes the dialog.
                initDT.Debounce(async () =>
                {
                    SetupPauseSaleTemplate();

                    PauseSaleProductList = new ObservableCollection<Product>(ProductList);

                    if (Utility.Instance.BankAccountDefault != null && !string.IsNullOrWhiteSpace(Utility.Instance.BankAccountDefault.prompt_pay_number))
                    {
                        // Hyphens are removed from the PromptPay number. The QR amount comes from
                        // the original sale total.
                        var code = Utility.Instance.BankAccountDefault.prompt_pay_number.Replace("-", "");
                        var promptpayIdFormatted = Utility.Instance.GetQRCodePromtpayFormat(code, PauseSale.total);
                        await GenerateQRCodePromtPay(promptpayIdFormatted);
                    }

                    HideLoading();

                    // Auto-trigger print when requested by the caller
                    if (parameters.ContainsKey("AutoPrintAndClose") && parameters.GetValue<bool>("AutoPrintAndClose"))
                    {
                        isPrintAndClose = true;
                        OnPrintOrderListOffScreen();
                    }

                }, TimeSpan.FromMilliseconds(500), immediate: false);
                }), DispatcherPriority.Normal);

                // This path runs right after the dispatcher work. PrintAuto waits 300 ms and then
                // goes through the 300 ms print debounce, against the 500 ms setup debounce
                // started above.
                if (Utility.Instance.SolveNorettings.isEnableAutoPrintInPreview)
                {
                    PrintAuto();
                }

                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                // The short delay before the alert gives the dialog time to appear on its host.
                await Task.Delay(300);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }

        /// <summary>
        /// Used for the preview auto-print setting. It waits 300 ms, then requests a print that
        /// closes the dialog on success.
        /// </summary>
        private async void PrintAuto()
        {
            await Task.Delay(300);

            isPrintAndClose = true;
            OnPrintOrderListOffScreen();
        }

        private RawSummaryReceipt _rawSummaryReceipt;
        /// <summary>
        /// Supplied by the caller through the dialog parameters. OnDialogOpened overwrites several
        /// of its members from the pause sale, and it is passed unchanged to each print request.
        /// </summary>
        public RawSummaryReceipt RawSummaryReceipt
        {
            get { return _rawSummaryReceipt; }
            set { SetProperty(ref _rawSummaryReceipt, value); }
        }

        private BitmapImage _qrCodePromtPayImage;
        public BitmapImage QRCodePromtPayImage
        {
            get { return _qrCodePromtPayImage; }
            set { SetProperty(ref _qrCodePromtPayImage, value); }
        }

        private double _propmtPayQRCodeHeight;
        /// <summary>
        /// Height of the QR image in the layout, set from the receipt barcode scale in
        /// OnDialogOpened. The image itself is always encoded at 300×300.
        /// </summary>
        public double PropmtPayQRCodeHeight
        {
            get { return _propmtPayQRCodeHeight; }
            set { SetProperty(ref _propmtPayQRCodeHeight, value); }
        }

        /// <summary>
        /// Encodes the PromptPay payload as a 300×300 QR code with ZXing on a worker thread and
        /// saves it as JPEG into memory. The bitmap is then loaded on the UI thread. Any exception
        /// from encoding or loading leaves QRCodePromtPayImage null, and printing proceeds without
        /// the image.
        /// </summary>
        private async Task GenerateQRCodePromtPay(string code)
        {
            BitmapImage _tmpQRCodeImage;
            try
            {
                // The BitmapImage object is created on the calling thread. Its BeginInit/EndInit
                // run inside Dispatcher.Invoke below.
                _tmpQRCodeImage = new BitmapImage();

                await Task.Run(() =>
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        BarcodeWriter bw = new BarcodeWriter();
                        bw.Format = ZXing.BarcodeFormat.QR_CODE;
                        // Zero margin and PureBarcode produce only the code modules, with no
                        // human-readable text under them.
                        bw.Options = new EncodingOptions
                        {
                            Height = 300,
                            Width = 300,
                            Margin = 0,
                            PureBarcode = true
                        };
                        using (System.Drawing.Bitmap bitMap = bw.Write(code))
                        {
                            bitMap.Save(ms, ImageFormat.Jpeg);
                            // The stream is rewound so the bitmap decoder reads the JPEG from its
                            // first byte.
                            ms.Position = 0;
                        }

                        // Invoke is synchronous, so the memory stream is still open when EndInit
                        // reads it. OnLoad caching copies the pixels before the using block
                        // disposes the stream.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            _tmpQRCodeImage.BeginInit();
                            _tmpQRCodeImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                            _tmpQRCodeImage.CacheOption = BitmapCacheOption.OnLoad;
                            _tmpQRCodeImage.UriSource = null;
                            _tmpQRCodeImage.StreamSource = ms;
                            _tmpQRCodeImage.EndInit();
                            // Freezing makes the image read-only and usable from any thread, which
                            // the print service needs when it receives it in the request.
                            _tmpQRCodeImage.Freeze();

                            QRCodePromtPayImage = _tmpQRCodeImage;
                        });
                    }
                });
            }
            catch (Exception)
            {
                QRCodePromtPayImage = null;
            }
        }
        #endregion
    }
}
