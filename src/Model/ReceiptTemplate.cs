using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// One receipt layout per printer. Sizes and flags are used as given; nothing here clamps them.
    /// </summary>
    public class ReceiptTemplate
    {
        public List<Category> CategorizedPrintings { get; set; }
        /// <summary>
        /// ReceiptWidth and PrintWidth are separate ints; setting one does not change the other.
        /// </summary>
        public int ReceiptWidth { get; set; }
        public double HeaderImageSize { get; set; }
        public string PrinterName { get; set; }
        /// <summary>
        /// An int code; no enum names its values here.
        /// </summary>
        public int PrinterType { get; set; }
        public int PrintWidth { get; set; }
        public double ReceiptFontSize { get; set; }
        public bool isEnableNameMultipleLine { get; set; }
        public int WhiteSpaceFooterReceipt { get; set; }
        public int WhiteSpaceHeaderReceipt { get; set; }
        /// <summary>
        /// FontWeight, ReceiptSize and ToppingLayout are free strings. A value the layout code does
        /// not know is not rejected here.
        /// </summary>
        public string FontWeight { get; set; }
        public string ReceiptSize { get; set; }
        public string ToppingLayout { get; set; }
        public bool isEnablePricePerUnit { get; set; }
        public bool isEnableDiscountPerUnit { get; set; }
        public bool isShowCopiedText { get; set; }
        public bool isShowNumberCopiedText { get; set; }
        public double ReceiptSummaryFontSize { get; set; }
        public double HeaderFontSize { get; set; }
        public double OrderFontSize { get; set; }
        public double SummaryFontSize { get; set; }
        public double GrandTotalFontSize { get; set; }
        public double FooterFontSize { get; set; }
        public double ScaleCheckbox { get; set; }
        public string PrintPauseSaleFirstPosition { get; set; }
        public int VatLayout { get; set; }
        public bool isEnableShopName { get; set; }
        public bool isEnableNoteBill { get; set; }
        public bool isEnableReceiptNoteRestaurant { get; set; }
        public bool isEnableReceiptShopNameRestaurant { get; set; }
        public bool isShowBarcodeInOrderReceipt { get; set; }
        public bool isShowOrderDivider { get; set; }
        public bool isShowAbbreviateMemberName { get; set; }
        public bool isShowProductCode { get; set; }
        public double SubHeaderFontSize { get; set; }
        public double ReceiptWidthStock { get; set; }
    }
}
