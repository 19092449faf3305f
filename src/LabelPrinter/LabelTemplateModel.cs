/*
 * Holds the data for two kinds of printed label: a transaction label with a queue number and an
 * optional barcode, and a weighed-item barcode label. Every list starts empty, so callers can add
 * entries without a null check unless a setter replaces a list with null.
 */
using System.Collections.Generic;

namespace solbeto.LabelPrinter
{
    public class LabelTemplateModel
    {
        public string TransCode { get; set; }
        public int QueueNumber { get; set; }

        public List<string> Names { get; set; } = new List<string>();
        public List<string> Prices { get; set; } = new List<string>();
        public List<string> Details { get; set; } = new List<string>();
        public List<string> Barcode { get; set; } = new List<string>();
        public bool ShowBarcode { get; set; }
    }
    public class WeightBarCodeTemplateModel
    {

        public List<string> Names { get; set; } = new List<string>();
        public List<string> UnitPrices { get; set; } = new List<string>();
        public List<string> TotalPrices { get; set; } = new List<string>();
        public List<string> Weight { get; set; } = new List<string>();
        public List<string> Barcode { get; set; } = new List<string>();
        public List<string> UnitName { get; set; } = new List<string>();
    }
}
