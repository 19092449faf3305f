using solbeto.Model.Enum;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using System;

namespace solbeto.Model
{
    /// <summary>
    /// A plain, non-Realm holder for the values a receipt is printed from. Every member stays null
    /// or zero until set.
    /// </summary>
    public class ReceiptSnapshot
    {
        public Shop ShopSetting { get; set; }
        public TemplateReceiptAbbreviate Template { get; set; }
        public SolveNorettings SolveNorettings { get; set; }
        public CashRegister SelectedCashRegister { get; set; }
        public TransactionData TransactionReceipt { get; set; }
        /// <summary>
        /// An int code with no range check here.
        /// </summary>
        public int CalculateVersionCode { get; set; }
        public bool isUseRegisterVat { get; set; }
        public bool isTaxExclusive { get; set; }
        public bool isKioskMode { get; set; }
        public bool isReceiptCopied { get; set; }
        public bool isEnableQueueReceipt { get; set; }
        public bool isShowPricePerUnitForReceipt { get; set; }
        public string QueueReceiptPrefix { get; set; }
        public int PrintCounter { get; set; }
        public PrintReceiptType PrintReceiptType { get; set; }
        /// <summary>
        /// Both times are preformatted text; this class does not parse them.
        /// </summary>
        public string TransactionDateTime { get; set; }
        public string ReceiptDateTime { get; set; }
        public string FoodDeliveryNumber { get; set; }
        public string KioskOrderReceivingNote { get; set; }
        public string ETaxCode { get; set; }
        /// <summary>
        /// A BitmapImage is bound to the thread that created it unless frozen. It needs Freeze
        /// before another thread can read it.
        /// </summary>
        public BitmapImage TransactionBarCodeImage { get; set; }
        public BitmapImage FooterQRCodeImage { get; set; }
        public int BarcodeHeight { get; set; }
        public int QRcodeHeight { get; set; }
        /// <summary>
        /// Percent for display only; nothing here derives it from ShopSetting.
        /// </summary>
        public double VatPercentDisplay { get; set; }
        public InstallmentData InstallmentReceipt { get; set; }
        public int QueueNumber { get; set; }
        public List<Order> OrderListReceipt { get; set; }
        public List<SegmentDetail> SegmentDetailTypeList { get; set; }
        public double StockOrderMax { get; set; }
        public double SubTotalExcludeVatValue { get; set; }
        public double GrandTotalBeforeTax { get; set; }
        public double SubTotalAll { get; set; }
        public double TaxVat { get; set; }
        public double RoundingAmountReceipt { get; set; }
        public BitmapImage ETaxQRCodeImage { get; set; }
        public string PromptPayBankName { get; set; }
        public BitmapImage PromptPayQRCodeImage { get; set; }
        public List<Installment> InstallmentsHistory { get; set; }
        /// <summary>
        /// The receipt templates (one per receipt printer) at the time of the snapshot; the WPF/A5
        /// print path lays these out off screen as the shop view lays out its ReceiptTemplates.
        /// </summary>
        public List<ReceiptTemplate> ReceiptContentList { get; set; }
    }
}
