using System;
using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// One print job as PrintJobLogger records it: context, timings, steps and outcome.
    /// </summary>
    public class PrintJobLog
    {
        public string receiptType { get; set; }
        public string receiptId { get; set; }
        public DateTime startTime { get; set; }
        /// <summary>
        /// Nullable, unlike startTime, so a job can be logged before or without an end time.
        /// </summary>
        public DateTime? endTime { get; set; }
        public DateTime? submitTime { get; set; }
        /// <summary>
        /// The gap from submitTime to startTime in ms. For example, a submit at 0.200 s and a start
        /// at 0.450 s give 250.
        /// </summary>
        public long submitToStartMs { get; set; }
        public bool success { get; set; }
        public int orderCount { get; set; }
        public int totalPrinters { get; set; }
        public int itemCount { get; set; }
        public double grandTotal { get; set; }
        public string printType { get; set; }
        public string productSummary { get; set; }
        public string staffName { get; set; }
        /// <summary>
        /// Initialized, so steps can be added without a null check.
        /// </summary>
        public List<PrintStepLog> steps { get; set; } = new List<PrintStepLog>();
        public string error { get; set; }
        public int autoRetryCount { get; set; }
        public int manualRetryCount { get; set; }
        public long totalElapsedMs { get; set; }
    }
}
