namespace solbeto.Model
{
    public class OrderStickerSetting
    {
        public string id { get; set; }
        /// <summary>
        /// Free text; nothing here restricts it to the USB or IP targets below.
        /// </summary>
        public string printerMode { get; set; }
        public string usbPrinterName { get; set; }
        public int dpi { get; set; }
        public bool isAutoPrint { get; set; }
        public bool isShowPreview { get; set; }
        public bool isAutoClose { get; set; }
        public bool isPrintCenter { get; set; }
        public int port { get; set; }
        public string ipAddress { get; set; }
        public int fontSize { get; set; }
        public int barcodeHeight { get; set; }
        public int barcodeThickness { get; set; }
        public int profileNumber { get; set; }
        /// <summary>
        /// One string, not a list of categories.
        /// </summary>
        public string printableCategories { get; set; }
        /// <summary>
        /// Width and height are in millimetres, as the names say. dpi is held separately.
        /// </summary>
        public int labelWidthMM { get; set; }
        public int labelHeightMM { get; set; }
        public int labelXOffset { get; set; }
        public int labelPadding { get; set; }
    }
}
