using System.Collections.Generic;

namespace solbeto.Model
{
    public class PrintStepLog
    {
        public string step { get; set; }
        public string offsetMs { get; set; }
        public int durationMs { get; set; }
        public string status { get; set; }
        public string detail { get; set; }
        public string offsetTimeDisplay { get; set; }
        public int receiptType { get; set; }
        public string printerName { get; set; }
        public int printerType { get; set; }
        public string printerInterface { get; set; }
        public List<string> metadata { get; set; }
    }
}
