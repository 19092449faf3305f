using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace solbeto.Model
{
    public class OrderListPrintRequest
    {
        public PauseSale PauseSale { get; set; }
        public List<Product> ProductList { get; set; }
        public int PrintType { get; set; }
        public bool isShowPriceProduct { get; set; }
        public bool isShowPricePerUnit { get; set; }
        public bool isShowDiscountPerUnit { get; set; }
        public bool isShowBillDiscount { get; set; }
        public bool isShowQRCodePromtPay { get; set; }
        public BitmapImage QRCodePromtPayImage { get; set; }
        public bool hideZeroPriceOrders { get; set; }
        public bool isForcePrint { get; set; }
        public string Logger { get; set; }
        public int ViewPrintPauseSaleType { get; set; }
        public bool isReceiptCopied { get; set; }
        public int PrintCounter { get; set; }
    }
}
