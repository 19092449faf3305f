using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using System;

namespace solbeto.Model
{
    /// <summary>
    /// Holds references, not copies. Later edits to the product list, PauseSaleForPrint,
    /// ShopSetting or the member and staff objects show through here. Managed Realm objects such as
    /// PauseSaleForPrint and MerchantFeeForPauseSale can only be read on the thread of their Realm.
    /// QRCodePromtPayImage must be frozen before another thread reads it.
    /// </summary>
    public class OrderListSnapshot
    {
        public ObservableCollection<Product> PauseSaleProductList { get; set; }
        public solbeto.Model.Enum.PrintPauseSaleType PrintPauseSaleType { get; set; }
        public List<Printer> PrinterList { get; set; }
        public bool isShowQRCodePromtPay { get; set; }
        public BitmapImage QRCodePromtPayImage { get; set; }
        public List<ReceiptTemplate> Templates { get; set; }
        public PauseSale PauseSaleForPrint { get; set; }
        public int PrintCounter { get; set; }
        public string TableName { get; set; }
        public bool isShowPriceProduct { get; set; }
        public bool isShowPricePerUnit { get; set; }
        public bool isShowDiscountPerUnit { get; set; }
        public bool isShowBillDiscount { get; set; }
        public bool isTaxExclusive { get; set; }
        public bool isKioskMode { get; set; }
        public bool isEnableAvoidVat { get; set; }
        public bool isEnableRestaurant { get; set; }
        /// <summary>
        /// The queue numbers and prefixes for held bills and for orders are kept separately; set
        /// the pair that matches the enable flag.
        /// </summary>
        public int QueueNumberPauseSale { get; set; }
        public bool isEnableQueuePauseSale { get; set; }
        public string QueuePauseSalePrefix { get; set; }
        public int OrderQueueNumber { get; set; }
        public bool isEnableQueueOrder { get; set; }
        public string QueueOrderPrefix { get; set; }
        public bool showQueueBarCodeInOrderReceipt { get; set; }
        public string OrderType { get; set; }
        public double TotalBeforeDiscountForPauseSale { get; set; }
        public double SubTotalAll { get; set; }
        public double SubTotalExcludeVatValue { get; set; }
        public double GrandTotalBeforeTax { get; set; }
        public double VatPercentDisplay { get; set; }
        public double TaxVat { get; set; }
        public double RoundingAmountDisplayForPauseSale { get; set; }
        public MerchantFeeData MerchantFeeForPauseSale { get; set; }
        public double MerchantFeeDisplayForPauseSale { get; set; }
        public List<DiscountExtra> DiscountPromotions { get; set; }
        public Member PauseSaleMember { get; set; }
        public Staff PauseSaleStaff { get; set; }
        public Staff RequestPauseSaleStaff { get; set; }
        public string TitlePauseSale { get; set; }
        public string ReceiptDateTime { get; set; }
        public string KioskOrderReceivingNote { get; set; }
        public bool isReceiptCopied { get; set; }
        public Shop ShopSetting { get; set; }
        public SolveNorettings SolveNorettings { get; set; }
        public TemplatePauseSale TemplatePauseSale { get; set; }
        public int PropmtPayQRCodeHeight { get; set; }
    }
}
