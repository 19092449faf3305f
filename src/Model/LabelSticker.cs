using System.Collections.Generic;

namespace solbeto.Model
{
    public class LabelSticker
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        public double Price { get; set; }
        public string Datetime { get; set; }
        public string Queue { get; set; }
        public string Code { get; set; }
        public string Sequence { get; set; }
        public string Detail { get; set; }
        public string Note { get; set; }
        public string LabelStyle { get; set; }
        public string ShowQueueBarcode { get; set; }
        public string QueueBarcode { get; set; }
        public string QueueBarcodeImage { get; set; }
        public string Weight { get; set; }
        public double TotalPrice { get; set; }
        public string UnitName { get; set; }
        public List<string> Barcode { get; set; }
        public string BarcodeImage { get; set; }
    }
}
