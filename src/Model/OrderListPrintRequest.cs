using System.Collections.Generic;
using System.Windows.Media.Imaging;
using solbeto.Helper;
using solbeto.Model.Enum;

namespace solbeto.Model
{
    public class OrderListPrintRequest
    {
        /// <summary>
        /// If this is a managed Realm object, it can only be read on the thread whose Realm
        /// produced it.
        /// </summary>
        public PauseSale PauseSale { get; set; }
        public List<Product> ProductList { get; set; }
        public PrintPauseSaleType PrintType { get; set; }
        public bool isShowPriceProduct { get; set; }
        public bool isShowPricePerUnit { get; set; }
        public bool isShowDiscountPerUnit { get; set; }
        public bool isShowBillDiscount { get; set; }
        public bool isShowQRCodePromtPay { get; set; }
        /// <summary>
        /// Must be frozen before a print job on another thread reads it.
        /// </summary>
        public BitmapImage QRCodePromtPayImage { get; set; }
        public bool hideZeroPriceOrders { get; set; }
        public bool isForcePrint { get; set; }
        public PrintJobLogger Logger { get; set; }
        /// <summary>
        /// Nullable and separate from PrintType, so null means no view type was chosen.
        /// </summary>
        public PrintPauseSaleType? ViewPrintPauseSaleType { get; set; }
        public bool isReceiptCopied { get; set; }
        public int PrintCounter { get; set; }
    }
}
