/*
 * Backs a Prism dialog that previews the full receipt for one saved transaction, then prints it or
 * sends it as an image notification. OnDialogOpened reads the transaction, tax member, shop and
 * flags from the dialog parameters. Next, setData derives the totals, names and receipt code, and
 * SetupReceipt sizes fonts and widths from the default enabled printer. Printing and sharing both
 * capture the element named RootReceipt inside _ReceiptFullTemplateView, so that view must be
 * assigned before either runs. Thermal and Normal printers get a bitmap sent as raw data over USB
 * or network, and other types go through a WPF PrintDialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Prism.Mvvm;
using Prism.Commands;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Helper;
using solbeto.Extensions;
using solbeto.Services;
using solbeto.DatabaseServices;
using System.Windows.Threading;
using System.Reflection;
using System.Windows;
using Serilog;
using System.Windows.Media;
using Prism.Events;
using OpenCvSharp;
using System.Windows.Controls;
using solbeto.Converter;
using Prism.Services.Dialogs;
using solbeto.Views;
using System.Timers;
using Microsoft.AppCenter.Analytics;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Implements IDialogAware, so Prism's dialog service calls OnDialogOpened with the parameters
    /// and closes the dialog when RequestClose is raised. BindableBase raises change notification
    /// through each SetProperty call.
    /// </summary>
    public class ReceiptFullViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host name that ShowAlertDialog hands to Utility.Instance.ShowAlertDialogAsync.
        /// </summary>
        private const string RECEIPT_FULL_DIALOG_HOST = "ReceiptFullDialogHost";

        /// <summary>
        /// Kept only to pass to the printer connection error handler in the catch block of
        /// OnPrintReport.
        /// </summary>
        private readonly IEventAggregator _ea;
        private ReceiptFullTemplateView _receiptFullTemplateView;

        private TransactionHistory _transactionHistory;
        /// <summary>
        /// Copied from TransactionHistory.version_code. setData uses it to choose between summing
        /// the order lines and the older formulas built on stored totals.
        /// </summary>
        private int _calculateVersionCode;
        private Shop _shopSetting;
        private bool _isShowShareLineButton;
        private Member _memberData;
        private Member _memberTaxData;
        private Staff _staffData;
        private CashRegister _selectedCashRegister;
        private double _total;
        private double _vatPercentDisplay;
        private double _discount;
        private double _discountByPoints;
        private double _discountByBill;
        private double _serviceChargeRate;
        private double _serviceChargeValue;
        private double _granTotal;
        private double _roundingAmount;
        private double _subTotalExcludeVatValue;
        private double _subTotalAll;
        private double _grandTotalBeforeTax;
        private double _taxVat;
        private double _paid;
        private double _change;
        private string _fullNameMember;
        private string _fullNameStaff;
        private string _paymentTypeName;
        private string _cashRegisterName;
        private string _code;
        private int _receiptWidth;
        private double _headerImageSize;
        private double _previewHeaderImageSize;
        private int _printerType;
        private int _printWidth;
        private string _fontWeight;
        private string _toppingLayout;
        private double _headerFontSize;
        private double _subHeaderFontSize;
        private double _orderFontSize;
        private double _summaryFontSize;
        private double _footerFontSize;
        private int _dynamicPriceColWidth;
        private bool _isShowReceiptDateTime;
        private bool _isCreditDelivery;
        private string _receiptDateTime;
        private int _whiteSpaceFooterReceipt;
        private int _whiteSpaceHeaderReceipt;
        private bool _isEnableNameMultipleLine;
        private Prism.Commands.DelegateCommand<System.Windows.Input.KeyEventArgs> _keyDownEventCommand;
        private SolveNorettings _solveNorettings;
        private Printer _selectedPrinter;
        private TemplateTaxInvoiceAbbreviate _template;
        private string _branchName;
        private string _customerAddress;
        private bool _isCompanyTax;
        private string _fullTaxCode;
        private string _createdAt;

        public string Title { get => _title; set => SetProperty(ref _title, value); }
        /// <summary>
        /// Timer used by the Debounce extension in OnPrintReport. There is one instance per view
        /// model, so every print request from this dialog goes through it.
        /// </summary>
        DispatcherTimer debounceEvent = new DispatcherTimer();
        private string _title = "";
        /// <summary>
        /// Assigned from outside this class. OnShareLine and OnPrintReport look up RootReceipt in
        /// it, and a null value throws inside their try blocks.
        /// </summary>
        public ReceiptFullTemplateView _ReceiptFullTemplateView
        {
            get => _receiptFullTemplateView; 
            set => SetProperty(ref _receiptFullTemplateView, value);
        }

        /// <summary>
        /// Built fresh in OnDialogOpened from the tax member and the selected tax type, then read
        /// by the customer address converter in setData.
        /// </summary>
        public TaxInvoice TaxInvoiceData { get; set; }
        public TransactionHistory TransactionHistory
        {
            get => _transactionHistory;
            set => SetProperty(ref _transactionHistory, value);
        }

        public int CalculateVersionCode
        {
            get => _calculateVersionCode;
            set => SetProperty(ref _calculateVersionCode, value);
        }
        public Shop ShopSetting
        {
            get => _shopSetting;
            set => SetProperty(ref _shopSetting, value);
        }
        /// <summary>
        /// Set in OnDialogOpened with the same test OnShareLine applies before sending.
        /// </summary>
        public bool isShowShareLineButton
        {
            get => _isShowShareLineButton;
            set => SetProperty(ref _isShowShareLineButton, value);
        }
        public Member MemberData
        {
            get => _memberData;
            set => SetProperty(ref _memberData, value);
        }
        public Member MemberTaxData
        {
            get => _memberTaxData;
            set => SetProperty(ref _memberTaxData, value);
        }
        public Staff StaffData
        {
            get => _staffData;
            set => SetProperty(ref _staffData, value);
        }

        public CashRegister SelectedCashRegister
        {
            get => _selectedCashRegister;
            set => SetProperty(ref _selectedCashRegister, value);
        }

        public double Total
        {
            get => _total;
            set => SetProperty(ref _total, value);
        }

        public double VatPercentDisplay
        {
            get => _vatPercentDisplay;
            set => SetProperty(ref _vatPercentDisplay, value);
        }

        public double Discount
        {
            get => _discount;
            set => SetProperty(ref _discount, value);
        }

        public double DiscountByPoints
        {
            get => _discountByPoints;
            set => SetProperty(ref _discountByPoints, value);
        }

        public double DiscountByBill
        {
            get => _discountByBill;
            set => SetProperty(ref _discountByBill, value);
        }

        public double ServiceChargeRate
        {
            get => _serviceChargeRate;
            set => SetProperty(ref _serviceChargeRate, value);
        }

        public double ServiceChargeValue
        {
            get => _serviceChargeValue;
            set => SetProperty(ref _serviceChargeValue, value);
        }

        public double GrandTotal
        {
            get => _granTotal;
            set => SetProperty(ref _granTotal, value);
        }

        public double RoundingAmount
        {
            get => _roundingAmount;
            set => SetProperty(ref _roundingAmount, value);
        }
        public double SubTotalExcludeVatValue
        {
            get => _subTotalExcludeVatValue;
            set => SetProperty(ref _subTotalExcludeVatValue, value);
        }

        public double SubTotalAll
        {
            get => _subTotalAll;
            set => SetProperty(ref _subTotalAll, value);
        }
        public double GrandTotalBeforeTax
        {
            get => _grandTotalBeforeTax;
            set => SetProperty(ref _grandTotalBeforeTax, value);
        }
        public double TaxVat
        {
            get => _taxVat;
            set => SetProperty(ref _taxVat, value);
        }
        public double Paid
        {
            get => _paid;
            set => SetProperty(ref _paid, value);
        }

        public double Change
        {
            get => _change;
            set => SetProperty(ref _change, value);
        }

        public string FullNameMember
        {
            get => _fullNameMember;
            set => SetProperty(ref _fullNameMember, value);
        }

        public string FullNameStaff
        {
            get => _fullNameStaff;
            set => SetProperty(ref _fullNameStaff, value);
        }

        public string PaymentTypeName
        {
            get => _paymentTypeName;
            set => SetProperty(ref _paymentTypeName, value);
        }

        public string CashRegisterName
        {
            get => _cashRegisterName;
            set => SetProperty(ref _cashRegisterName, value);
        }

        public string Code
        {
            get => _code;
            set => SetProperty(ref _code, value);
        }

        /// <summary>
        /// Width given to the rendered receipt: 360 or 720 for Thermal and Normal printers,
        /// otherwise the integer parsed from the printer's PrintScaleAllDevice.
        /// </summary>
        public int ReceiptWidth
        {
            get => _receiptWidth;
            set => SetProperty(ref _receiptWidth, value);
        }

        public double HeaderImageSize
        {
            get => _headerImageSize;
            set => SetProperty(ref _headerImageSize, value);
        }

        /// <summary>
        /// Header image width scaled against a fixed base of 360, unlike HeaderImageSize, which
        /// scales against ReceiptWidth.
        /// </summary>
        public double PreviewHeaderImageSize
        {
            get => _previewHeaderImageSize;
            set => SetProperty(ref _previewHeaderImageSize, value);
        }

        public int PrinterType
        {
            get => _printerType;
            set => SetProperty(ref _printerType, value);
        }

        public int PrintWidth
        {
            get => _printWidth;
            set => SetProperty(ref _printWidth, value);
        }

        public string FontWeight
        {
            get => _fontWeight;
            set => SetProperty(ref _fontWeight, value);
        }
        
        public string ToppingLayout
        {
            get => _toppingLayout;
            set => SetProperty(ref _toppingLayout, value);
        }

        public double HeaderFontSize
        {
            get => _headerFontSize;
            set => SetProperty(ref _headerFontSize, value);
        }

        public double SubHeaderFontSize
        {
            get => _subHeaderFontSize;
            set => SetProperty(ref _subHeaderFontSize, value);
        }

        public double OrderFontSize
        {
            get => _orderFontSize;
            set => SetProperty(ref _orderFontSize, value);
        }

        public double SummaryFontSize
        {
            get => _summaryFontSize;
            set => SetProperty(ref _summaryFontSize, value);
        }

        public double FooterFontSize
        {
            get => _footerFontSize;
            set => SetProperty(ref _footerFontSize, value);
        }

        /// <summary>
        /// Price column width chosen in SetupReceipt together with the paper size: 120 or 250 for
        /// Thermal and Normal printers, 50 or 110 for the others.
        /// </summary>
        public int DynamicPriceColWidth
        {
            get => _dynamicPriceColWidth;
            set => SetProperty(ref _dynamicPriceColWidth, value);
        }

        public bool isShowReceiptDateTime
        {
            get => _isShowReceiptDateTime;
            set => SetProperty(ref _isShowReceiptDateTime, value);
        }

        /// <summary>
        /// Set from the isCreditDelivery parameter; setData uses it to choose where the receipt
        /// code comes from.
        /// </summary>
        public bool isCreditDelivery
        {
            get => _isCreditDelivery;
            set => SetProperty(ref _isCreditDelivery, value);
        }

        /// <summary>
        /// Transaction timestamp reformatted in OnDialogOpened as day/month/year with a 24-hour
        /// clock.
        /// </summary>
        public string ReceiptDateTime
        {
            get => _receiptDateTime;
            set => SetProperty(ref _receiptDateTime, value);
        }

        public int WhiteSpaceFooterReceipt
        {
            get => _whiteSpaceFooterReceipt;
            set => SetProperty(ref _whiteSpaceFooterReceipt, value);
        }

        public int WhiteSpaceHeaderReceipt
        {
            get => _whiteSpaceHeaderReceipt;
            set => SetProperty(ref _whiteSpaceHeaderReceipt, value);
        }
        public bool isEnableNameMultipleLine
        {
            get => _isEnableNameMultipleLine;
            set => SetProperty(ref _isEnableNameMultipleLine, value);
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
        public bool isCompanyTax
        {
            get => _isCompanyTax;
            set => SetProperty(ref _isCompanyTax, value);
        }
        public string FullTaxCode
        {
            get => _fullTaxCode;
            set => SetProperty(ref _fullTaxCode, value);
        }
        public string CreatedAt
        {
            get => _createdAt;
            set => SetProperty(ref _createdAt, value);
        }
        private RealmManager _realmManager { get; set; }

        public DelegateCommand PrintReportCommand { get; private set; }

        public DelegateCommand CancelCommand { get; private set; }

        public DelegateCommand ShareLineCommand { get; private set; }

        public DelegateCommand ToggleShowReceiptDateTimeCommand { get; private set; }

        /// <summary>
        /// Created on first access and reused afterwards; it routes key presses to
        /// KeyDownEventHandler.
        /// </summary>
        public DelegateCommand<System.Windows.Input.KeyEventArgs> KeyDownEventCommand =>
            _keyDownEventCommand ?? (_keyDownEventCommand = new DelegateCommand<System.Windows.Input.KeyEventArgs>(KeyDownEventHandler));

        /// <summary>
        /// Only wires the commands. All receipt data arrives later through OnDialogOpened, so bound
        /// values stay at their defaults until then.
        /// </summary>
        public ReceiptFullViewModel(IEventAggregator ea)
        {
            _ea = ea;
            _realmManager = new RealmManager();
            PrintReportCommand = new DelegateCommand(OnPrintReport);
            CancelCommand = new DelegateCommand(OnCancel);
            ShareLineCommand = new DelegateCommand(OnShareLine);
            ToggleShowReceiptDateTimeCommand = new DelegateCommand(OnToggleShowReceiptDateTime);
        }
        /// <summary>
        /// Derives layout values from SelectedPrinter, which must not be null; OnDialogOpened falls
        /// back to a new Printer to keep it set. Thermal and Normal printers use fixed widths and
        /// enlarge the configured font offsets. Other types shrink the offsets and take their width
        /// from PrintScaleAllDevice.
        /// </summary>
        private void SetupReceipt()
        {
            isEnableNameMultipleLine = SelectedPrinter.isEnableNameMultipleLine;
            WhiteSpaceHeaderReceipt = SelectedPrinter.WhiteSpaceHeaderReceipt;
            WhiteSpaceFooterReceipt = SelectedPrinter.WhiteSpaceFooterReceipt;
            PrintWidth = SelectedPrinter.PrintWidth;
            PrinterType = SelectedPrinter.PrinterType;
            FontWeight = SelectedPrinter.FontWeight;
            ToppingLayout = SelectedPrinter.ToppingLayout;


            // Thermal and Normal printers share one layout table, keyed only on whether the paper
            // is 58 mm.
            if (PrinterType == (int)PrintTypeEnum.Thermal || PrinterType == (int)PrintTypeEnum.Normal)
            {
                if (PrintWidth == (int)PrintSizeEnum.Size58mm)
                {
                    // For 58 mm paper, each size is 19 plus the printer's offset, so an offset of
                    // 2 gives 21.
                    ReceiptWidth = 360;
                    HeaderFontSize = 19 + SelectedPrinter.HeaderFontSize;
                    SubHeaderFontSize = 19 + SelectedPrinter.SubHeaderFontSize;
                    OrderFontSize = 19 + SelectedPrinter.OrderFontSize;
                    SummaryFontSize = 19 + SelectedPrinter.SummaryFontSize;
                    FooterFontSize = 19 + SelectedPrinter.FooterFontSize;
                    DynamicPriceColWidth = 120;

                }
                else
                {
                    // Any width other than 58 mm doubles the offset on a base of 34, so an offset
                    // of 2 gives 38.
                    ReceiptWidth = 720;
                    HeaderFontSize = 34 + (SelectedPrinter.HeaderFontSize * 2);
                    SubHeaderFontSize = 34 + (SelectedPrinter.SubHeaderFontSize * 2);
                    OrderFontSize = 34 + (SelectedPrinter.OrderFontSize * 2);
                    SummaryFontSize = 34 + (SelectedPrinter.SummaryFontSize * 2);
                    FooterFontSize = 34 + (SelectedPrinter.FooterFontSize * 2);
                    DynamicPriceColWidth = 250;
                }
            }
            else
            {
                // Other printer types add half the offset to a base of 10 for 58 mm paper, or 13
                // otherwise, so an offset of 4 gives 12 or 15.
                if (PrintWidth == (int)PrintSizeEnum.Size58mm)
                {
                    HeaderFontSize = 10 + (SelectedPrinter.HeaderFontSize / 2);
                    SubHeaderFontSize = 10 + (SelectedPrinter.SubHeaderFontSize / 2);
                    OrderFontSize = 10 + (SelectedPrinter.OrderFontSize / 2);
                    SummaryFontSize = 10 + (SelectedPrinter.SummaryFontSize / 2);
                    FooterFontSize = 10 + (SelectedPrinter.FooterFontSize / 2);
                    DynamicPriceColWidth = 50;
                }
                else
                {
                    HeaderFontSize = 13 + (SelectedPrinter.HeaderFontSize / 2);
                    SubHeaderFontSize = 13 + (SelectedPrinter.SubHeaderFontSize / 2);
                    OrderFontSize = 13 + (SelectedPrinter.OrderFontSize / 2);
                    SummaryFontSize = 13 + (SelectedPrinter.SummaryFontSize / 2);
                    FooterFontSize = 13 + (SelectedPrinter.FooterFontSize / 2);
                    DynamicPriceColWidth = 110;
                }

                // PrintScaleAllDevice must hold an integer. A non-numeric value makes int.Parse
                // throw, and the catch in OnDialogOpened turns that into an alert.
                ReceiptWidth = int.Parse(SelectedPrinter.PrintScaleAllDevice);
            }
            // A header image size of 0 is read as 100, and the size acts as a percentage of the
            // width. With 100 and a 720 receipt, HeaderImageSize becomes 720 and
            // PreviewHeaderImageSize becomes 360.
            var imageSize = SelectedPrinter.HeaderImageSize == 0 ? 100 : SelectedPrinter.HeaderImageSize;
            PreviewHeaderImageSize = (360) * (imageSize / 100);
            HeaderImageSize = Convert.ToDouble(ReceiptWidth) * (imageSize / 100);
        }
        /// <summary>
        /// Bound to ToggleShowReceiptDateTimeCommand. OnDialogOpened starts the flag at true, so
        /// the first toggle turns it false.
        /// </summary>
        private void OnToggleShowReceiptDateTime()
        {
            isShowReceiptDateTime = !isShowReceiptDateTime;
        }
        public TemplateTaxInvoiceAbbreviate Template
        {
            get => _template;
            set => SetProperty(ref _template, value);
        }
        public string BranchName
        {
            get => _branchName;
            set => SetProperty(ref _branchName, value);
        }
        /// <summary>
        /// Returns an empty string when ShopSetting is null. Branch code 00000 is replaced by the
        /// template's headquarters text, so Template must be loaded first, which setData does just
        /// before calling this.
        /// </summary>
        private string GetBranchName()
        {
            if (ShopSetting != null)
            {
                if (ShopSetting.branch.Equals("00000"))
                {
                    return Template.headquarters.value;
                }
                else
                {
                    return ShopSetting.branch;
                }
            }
            return "";
        }
        public string CustomerAddress
        {
            get => _customerAddress;
            set => SetProperty(ref _customerAddress, value);
        }

        /// <summary>
        /// Fills every displayed amount and label from TransactionHistory. It needs
        /// TransactionHistory, ShopSetting, TaxInvoiceData, MemberData and StaffData set
        /// beforehand, as OnDialogOpened does, and it throws if TransactionHistory is null.
        /// </summary>
        private void setData()
        {
            // Template has to be set before GetBranchName runs, because that method reads
            // Template.headquarters for branch 00000.
            Template = Utility.Instance.GetTemplateTaxInvoiceAbbreviate(ShopSetting);
            BranchName = GetBranchName();           
            CustomerAddress = new GetCustomerAddressForFullReceiptConverter().Convert(TaxInvoiceData, ShopSetting);

            // The stored value is multiplied by 100 for display, so a tax_percent of 0.07 shows as
            // 7.
            VatPercentDisplay = TransactionHistory.tax_percent * 100;

            // Transactions at VervionCode2 or later rebuild Total from the order lines and take
            // VAT and rounding straight from the stored fields. Older ones derive Total from
            // stored totals with the discount added back.
            if (CalculateVersionCode >= (int)ReceiptCalculateVersionCode.VervionCode2)
            {
                // Each line's total_price_include_discount is added through the Addition extension
                // and converted back to double at every step. Lines of 40 and 60.5 give 100.5, and
                // an empty order_list gives 0.
                Total = TransactionHistory.order_list.Aggregate(0.0, (sum, item) => sum.Addition(item.total_price_include_discount).ToDouble());

                // Service charge fields are assigned only when a charge exists. Otherwise they
                // keep their earlier values, which are 0 on a freshly opened dialog.
                if (TransactionHistory.service_charge_total > 0)
                {
                    ServiceChargeRate = TransactionHistory.service_charge_percent * 100;
                    ServiceChargeValue = TransactionHistory.service_charge_total;
                }
                TaxVat = TransactionHistory.total_vat;
                // Prefers the pre-VAT rounding when it is non-zero: 0.25 and 0.30 give 0.25, while
                // 0 and 0.30 give 0.30.
                RoundingAmount = TransactionHistory.rounding_amount_exclude_vat != 0 ?
                                            TransactionHistory.rounding_amount_exclude_vat : TransactionHistory.rounding_amount;
            }
            else
            {
                // In the older formulas with a service charge, Total is the amount before the
                // charge plus the discount; for example, 95 before the charge and a discount of 5
                // give 100.
                if (TransactionHistory.service_charge_total > 0)
                {
                    Total = TransactionHistory.before_service_charge.Addition(TransactionHistory.discount).ToDouble();
                    ServiceChargeRate = TransactionHistory.service_charge_percent * 100;
                    ServiceChargeValue = TransactionHistory.service_charge_total;
                }
                else if(TransactionHistory.register_vat && TransactionHistory.product_tax_inclusive && TransactionHistory.vat_layout == (int)PrintSummaryVatLayout.ShowVatExternal)
                {
                    // Reached when VAT is registered, prices include tax and the VAT layout is
                    // external. Total is then sub_total plus sub_total_exclude_vat plus discount,
                    // so 80, 20 and 5 give 105.
                    Total = TransactionHistory.sub_total.Addition(TransactionHistory.sub_total_exclude_vat).Addition(TransactionHistory.discount).ToDouble();
                }
                else
                {
                    // The fallback adds the discount back onto grand_total, so 90 with a discount
                    // of 10 gives 100.
                    Total = TransactionHistory.grand_total.Addition(TransactionHistory.discount).ToDouble();//เมือรวม VAT
                }
                
                // For older transactions, VAT is recomputed by ShopHelper using the shop
                // currency's decimal places instead of being read from total_vat.
                var decimalPlace = Utility.Instance.ShopCurrency.decimal_places;
                TaxVat = ShopHelper.Instance.GetVatForReceipt(TransactionHistory.sub_total_exclude_vat, TransactionHistory.sub_total, TransactionHistory.grand_total, decimalPlace);
                RoundingAmount = TransactionHistory.rounding_amount;
            }

            // Under the external VAT layout, SubTotalAll is sub_total_exclude_vat plus sub_total,
            // so 30 and 70 give 100. Any other layout shows grand_total.
            if (TransactionHistory.vat_layout == (int)PrintSummaryVatLayout.ShowVatExternal)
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
            SubTotalExcludeVatValue = TransactionHistory.sub_total_exclude_vat;
            GrandTotalBeforeTax = TransactionHistory.sub_total;
            Paid = TransactionHistory.paid;
            Change = TransactionHistory.change;
            FullNameMember = ShopHelper.Instance.GetFullNameMember(MemberData);
            FullNameStaff = ShopHelper.Instance.GetFullNameStaffOnReceipt(StaffData);
            PaymentTypeName = Utility.Instance.GetPaymentTypeNameForTaxInvoiceAbbreviate(TransactionHistory.segment_detail_type, TransactionHistory.multi_channel_payment, ShopSetting);
            // A transaction without a cash register shows an empty name.
            CashRegisterName = TransactionHistory.cash_register != null ? TransactionHistory.cash_register.name : "";
            

            // Credit delivery receipts show the credit delivery reference id, or an empty code
            // when there is none. Other receipts use the code from Utility.Instance.GetCodeABB.
            if (this.isCreditDelivery)
            {
                if (this.TransactionHistory != null && this.TransactionHistory.reference_credit_delivery != null)
                {
                    this.Code = this.TransactionHistory.reference_credit_delivery.reference_id;
                }
                else
                {
                    this.Code = "";
                }
            }
            else
            {
                this.Code = Utility.Instance.GetCodeABB(TransactionHistory);
            }
        }


        /// <summary>
        /// Does nothing unless notifications are enabled and the token is not blank. On success the
        /// dialog closes with OK. Any exception, including a missing template view, is shown in an
        /// alert and the dialog stays open.
        /// </summary>
        private async void OnShareLine()
        {
            try
            {
                var token = ShopSetting.notification_token;
                if (ShopSetting.notification_enables && !String.IsNullOrWhiteSpace(token))
                {
                    var templateCopy = this._ReceiptFullTemplateView.FindName("RootReceipt");
                    var element = templateCopy as DependencyObject;
                    FrameworkElement targetContentUI = element as FrameworkElement;

                    // Waits 200 ms, then runs the capture through the current dispatcher at Render
                    // priority.
                    await Task.Delay(200);
                    var dataByte = await Dispatcher.CurrentDispatcher.InvokeAsync(() => Utility.Instance.CaptureElementToByteArray(targetContentUI), DispatcherPriority.Render);

                    Utility.Instance.SendNotifyWithImage(ShopSetting.notification_name, "", dataByte, token, ShopSetting.name);
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                }

            }
            catch (Exception ex)
            {
                ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
            }

        }
        /// <summary>
        /// Called from OnDialogOpened when auto print in preview is enabled. It waits 300 ms, then
        /// runs the normal print path, which adds its own debounce and its own 300 ms delay.
        /// </summary>
        private async void PrintAuto() {
            await Task.Delay(300);
            OnPrintReport();
        }

        /// <summary>
        /// Every request passes through debounceEvent.Debounce with a 300 ms interval. The body
        /// captures RootReceipt and sends it according to SelectedPrinter's type and interface.
        /// Failures are logged and handed to the shared printer connection error handler, whose
        /// retry callback calls this method again.
        /// </summary>
        private void OnPrintReport()
        {
            debounceEvent.Debounce(async () =>
            {
                // When the debounced callback is not on the UI thread, the whole method is
                // requested again on the application dispatcher and this run ends, so element
                // lookup and capture happen on the UI thread.
                if (!Application.Current.Dispatcher.CheckAccess()) { await Application.Current.Dispatcher.InvokeAsync(() => OnPrintReport()); return; }
                try
                {
                    var templateCopy = this._ReceiptFullTemplateView.FindName("RootReceipt");
                    var element = templateCopy as DependencyObject;

                    FrameworkElement targetContentUI = element as FrameworkElement;

                    // These settings are copied into locals before the 300 ms delay. The width,
                    // scale, address and port further down are read from SelectedPrinter again
                    // afterwards.
                    int printerType = SelectedPrinter.PrinterType;
                    int printerInterface = SelectedPrinter.PrinterInterface;
                    string printerName = SelectedPrinter.PrinterName;
                    bool isEnableCutPaper = SelectedPrinter.isEnableCutPaper;
                    bool isEnableBeepSound = SelectedPrinter.isEnableBeepSound;

                    await Task.Delay(300);

                    if (printerType == (int)PrintTypeEnum.Thermal || printerType == (int)PrintTypeEnum.Normal)
                    {
                        // Thermal printers use the ESCPosThermal image mode and Normal printers
                        // use ESCPosAllDevice.
                        int printImageMode = printerType == (int)PrintTypeEnum.Thermal ? (int)PrintModeEnum.ESCPosThermal : (int)PrintModeEnum.ESCPosAllDevice;
                        // Footer white space is raised to at least
                        // LimitWhiteSpaceFooterReceiptBottom; a larger setting is kept as it is.
                        int whiteSpaceFooterReceipts = SelectedPrinter.WhiteSpaceFooterReceipt > (int)WhiteSpaceFooterReceiptEnum.LimitWhiteSpaceFooterReceiptBottom
                         ? SelectedPrinter.WhiteSpaceFooterReceipt : (int)WhiteSpaceFooterReceiptEnum.LimitWhiteSpaceFooterReceiptBottom;

                        // The feed count before the cut is the white space in hundreds, rounded
                        // up: 250 becomes 2.5 and then 3.
                        int feedBeforeCut = Math.Ceiling(whiteSpaceFooterReceipts / 100.00).ToInt();

                        using System.Drawing.Bitmap rawImageBitmap = await Dispatcher.CurrentDispatcher.InvokeAsync(() => Utility.Instance.CaptureElementToBitmap(targetContentUI), DispatcherPriority.Render);

                        var printWidth = SelectedPrinter.PrintWidth;
                        // The scale comes from PrintScaleThermal when the type is Thermal or
                        // Normal, which this branch has already checked. The value must parse as
                        // an integer.
                        var printScale = SelectedPrinter.PrinterType == (int)PrintTypeEnum.Thermal || printerType == (int)PrintTypeEnum.Normal ? int.Parse(SelectedPrinter.PrintScaleThermal) : int.Parse(SelectedPrinter.PrintScaleAllDevice);
                        var ipAddress = SelectedPrinter.IpAddress;
                        // Port must parse as an integer for a network printer; otherwise
                        // int.Parse throws and the catch block takes over.
                        var port = printerInterface == (int)PrinterInterfaceEnum.NETWORK ? int.Parse(SelectedPrinter.Port) : 0;
                        // USB output needs a non-blank printer name, and network output needs a
                        // non-blank IP address. When neither holds, nothing is printed and the
                        // dialog stays open.
                        if (printerInterface == (int)PrinterInterfaceEnum.USB && !String.IsNullOrWhiteSpace(printerName))
                        {
                            // The bitmap is sent on the UI thread, and the dialog closes with OK
                            // once the call returns.
                            RawPrinterHelper.PrinterReceiptUSB(rawImageBitmap, printWidth, printScale, printerName, isEnableCutPaper,24, printImageMode, feedBeforeCut);
                            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                        }
                        else if (printerInterface == (int)PrinterInterfaceEnum.NETWORK && !String.IsNullOrWhiteSpace(ipAddress))
                        {
                            // Clone bitmap สำหรับ Task.Run (isolated to avoid cross-thread issues)
                            using (var bitmapForPrint = (System.Drawing.Bitmap)rawImageBitmap.Clone())
                            {
                                // The network send runs on a thread pool thread with its own
                                // clone. That clone is disposed only after the awaited send
                                // finishes. The value 5000 is passed as the last argument.
                                await Task.Run(() => RawPrinterHelper.PrinterReceiptNetwork(bitmapForPrint, printWidth, printScale, ipAddress, port, isEnableCutPaper, isEnableBeepSound, 24, printImageMode, feedBeforeCut, 5000));
                            }
                            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                        }
                    }
                    else
                    {

                        // Non-thermal types print the live element through WPF; this dispatcher
                        // call returns the same element, not a copy.
                        FrameworkElement elementCopy = await Dispatcher.CurrentDispatcher.InvokeAsync(() => targetContentUI, DispatcherPriority.Render);

                        // Only USB printers with a name are handled here, so network settings
                        // produce no output for these types.
                        if (printerInterface == (int)PrinterInterfaceEnum.USB && !String.IsNullOrWhiteSpace(printerName))
                        {
                            PrintDialog printDialog = new PrintDialog();

                            if (printerType == (int)PrintTypeEnum.Tearoff || printerType == (int)PrintTypeEnum.KickSlip)
                            {
                                // The page size is set to the element's rendered ActualWidth and
                                // ActualHeight.
                                var pageMediaSize = new System.Printing.PageMediaSize(elementCopy.ActualWidth, elementCopy.ActualHeight);
                                printDialog.PrintTicket.PageMediaSize = pageMediaSize;

                                System.Printing.PrintQueueCollection _printQueueCollection;

                                // The queue list is read while the print server is open, then
                                // matched by exact, case-sensitive name. If nothing matches,
                                // PrintQueue is set to null.
                                using (var _printServer = new System.Printing.PrintServer())
                                {
                                    _printQueueCollection = _printServer.GetPrintQueues();
                                }

                                var selectedPrinter = _printQueueCollection.Where(item => item.Name.Equals(printerName)).FirstOrDefault();

                                printDialog.PrintQueue = selectedPrinter;
                                await Task.Delay(300);
                                var fixedDoc = PrinterHelper.GetFixedDocumentForTermal(elementCopy, printDialog);
                                printDialog.PrintDocument(fixedDoc.DocumentPaginator, "OBLAREX Receipt");
                            }

                            // The cut command is sent whenever cutting is enabled, for any printer
                            // type that reached this USB branch. The dialog is not closed in this
                            // branch.
                            if (isEnableCutPaper)
                            {
                                RawPrinterHelper.CutPageUSB(printerName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "ReceiptFull: PrintReport failed");
                    // The retry callback calls OnPrintReport again, so a retry goes back through
                    // the debounce and reads SelectedPrinter afresh.
                    await Utility.Instance.HandleGlobalPrinterConnectionErrorAsync(SelectedPrinter.IpAddress, SelectedPrinter.PrinterName, async () =>
                    {
                        OnPrintReport();
                        await Task.CompletedTask;
                    }, "PrintReport", _ea);
                }
            }, TimeSpan.FromMilliseconds(300));
        }

        private void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Only Escape is handled; it closes the dialog with Cancel, the same result CancelCommand
        /// produces.
        /// </summary>
        void KeyDownEventHandler(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                this.OnCancel();
            }
        }

        /// <summary>
        /// Any exception raised while showing the alert is caught and dropped, so a failed alert
        /// cannot escape this async void method.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "", RECEIPT_FULL_DIALOG_HOST);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Records one navigation event for this view; called at the end of a successful
        /// OnDialogOpened.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            
            Analytics.TrackEvent("ReceiptFullView", new Dictionary<string, string>(){
                    { "EventAction", "Navigate" }
                });
        }

        #region IDialogAware
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// The dialog can always be closed, because nothing is checked.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Loads the receipt in a fixed order: parameters first, then ShopSetting and the parties
        /// read from TransactionHistory, then setData, the date text, the default printer and
        /// SetupReceipt. TransactionHistory and ShopSetting must be present, since later lines read
        /// them without checks. Any exception stops the sequence and, after 300 ms, shows an alert.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");

            try
            {
                // Taken from Utility.Instance; the auto print flag further down is read from
                // Utility.Instance again rather than from this property.
                SolveNorettings = Utility.Instance.SolveNorettings;
                if (parameters.ContainsKey("TransactionHistory"))
                {
                    TransactionHistory = parameters.GetValue<TransactionHistory>("TransactionHistory");
                    // version_code selects the calculation path in setData.
                    CalculateVersionCode = TransactionHistory.version_code;
                }

                if (parameters.ContainsKey("TaxMember"))
                {
                    MemberTaxData = parameters.GetValue<Member>("TaxMember");
                }
                if (parameters.ContainsKey("FullTaxCode"))
                {
                    this.FullTaxCode = parameters.GetValue<string>("FullTaxCode");
                }
                if (parameters.ContainsKey("CreatedAt"))
                {
                    this.CreatedAt = parameters.GetValue<string>("CreatedAt");
                }

                if (parameters.ContainsKey("isCreditDelivery"))
                {
                    this.isCreditDelivery = parameters.GetValue<bool>("isCreditDelivery");
                }

                // A new TaxInvoice is built on each opening. SelectedTaxType is read without a
                // ContainsKey test, unlike the optional keys above.
                this.TaxInvoiceData = new TaxInvoice();
                this.TaxInvoiceData.member_detail = this.MemberTaxData;
                this.TaxInvoiceData.status = parameters.GetValue<int>("SelectedTaxType");
                
                ShopSetting = parameters.GetValue<Shop>("ShopSetting");
                // Same condition that OnShareLine checks, so the button matches whether sharing
                // would send.
                isShowShareLineButton = ShopSetting.notification_enables && !String.IsNullOrWhiteSpace(ShopSetting.notification_token);
                MemberData = TransactionHistory.buyer_detail;
                StaffData = TransactionHistory.staff_detail;
                SelectedCashRegister = TransactionHistory.cash_register;
                this.setData();
                this.isShowReceiptDateTime = true;

                var historyDateTimeText = TransactionHistory.timestamp;
                // DateTime.Parse uses the current culture, while the output uses the en-US culture
                // with a fixed dd/MM/yyyy HH:mm:ss pattern.
                ReceiptDateTime = DateTime.Parse(historyDateTimeText).ToString("dd/MM/yyyy HH:mm:ss", new System.Globalization.CultureInfo("en-US"));

                var printers = await SQLiteHelper.Instance.GetPrinterAllAsync();
                // Picks the first printer that is both enabled and default. When there is none, an
                // empty Printer keeps SetupReceipt from dereferencing null, and its defaults
                // decide the layout.
                SelectedPrinter = printers.Where(printer => printer.isEnablePrinter && printer.isDefault).FirstOrDefault() ?? new Printer();
                SetupReceipt();
                // Auto print starts without being awaited, so the analytics event below is sent
                // while PrintAuto waits.
                if (Utility.Instance.SolveNorettings.isEnableAutoPrintInPreview) { PrintAuto(); }




                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                await Task.Delay(300);
                ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
            }
        }
        #endregion
    }
}
