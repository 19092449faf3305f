using System;

namespace solbeto.Model
{
    public class PrintJobLog
    {
        public string receiptType { get; set; }
        public string receiptId { get; set; }
        public DateTime startTime { get; set; }
        public bool success { get; set; }
        public string submitTime { get; set; }
        public long submitToStartMs { get; set; }
        public int orderCount { get; set; }
        public string totalPrinters { get; set; }
        public int itemCount { get; set; }
        public double grandTotal { get; set; }
        public int printType { get; set; }
        public string productSummary { get; set; }
        public string staffName { get; set; }
        public string steps { get; set; }
        public string error { get; set; }
        public bool autoRetryCount { get; set; }
        public int manualRetryCount { get; set; }
        public DateTime endTime { get; set; }
        public string totalElapsedMs { get; set; }
    }
}
