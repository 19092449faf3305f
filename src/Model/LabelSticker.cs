using System.Windows.Media.Imaging;

namespace solbeto.Model
{
    /// <summary>
    /// Prices, dates and weights are held as preformatted text.
    /// </summary>
    public class LabelSticker
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public string Price { get; set; }
        public string Datetime { get; set; }
        public string Queue { get; set; }
        public string Code { get; set; }
        public string Sequence { get; set; }
        public string Detail { get; set; }
        public string Note { get; set; }
        public string LabelStyle { get; set; }
        public bool ShowQueueBarcode { get; set; }
        public string QueueBarcode { get; set; }
        /// <summary>
        /// A BitmapImage read on a thread other than the one that created it must be frozen first.
        /// </summary>
        public BitmapImage QueueBarcodeImage { get; set; }
        public string Weight { get; set; }
        public string TotalPrice { get; set; }
        public string UnitName { get; set; }
        public string Barcode { get; set; }
        public BitmapImage BarcodeImage { get; set; }
    }
}
