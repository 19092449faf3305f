using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// One step of a print job: when it started (ms from job start), how long it took, its status
    /// and the printer it ran on.
    /// </summary>
    public class PrintStepLog
    {
        public string step { get; set; }
        public long offsetMs { get; set; }
        public long durationMs { get; set; }
        public string status { get; set; }
        public string detail { get; set; }
        public string printerName { get; set; }
        public string printerType { get; set; }
        public string printerInterface { get; set; }
        public Dictionary<string, string> metadata { get; set; } = new Dictionary<string, string>();
        public string offsetTimeDisplay { get; set; }
        public string receiptType { get; set; }
    }
}
