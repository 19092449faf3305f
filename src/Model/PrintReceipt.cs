using System;
using System.Collections.Generic;
using solbeto.Helper;
using solbeto.Model.Enum;

namespace solbeto.Model
{
    /// <summary>
    /// One receipt print job: the transaction, the receipt type and the options for this one job.
    /// </summary>
    public class PrintReceipt
    {
        public string id { get; set; }
        public TransactionData transaction { get; set; }
        public PrintReceiptType type { get; set; }
        public List<Installment> installmentsHistory { get; set; }
        public bool isForcePrint { get; set; }
        /// <summary>
        /// The PrintJobLogger that records this job's PrintJobLog.
        /// </summary>
        public PrintJobLogger logger { get; set; }
        public bool isOpenCashdrawer { get; set; }
        public PromptPayData promptPayData { get; set; }
        public SOLVENORhowPromptPay solveNorhowPromptPay { get; set; }
        public int queueNumber { get; set; }
        public bool isReceiptCopied { get; set; }
        public string transactionID { get; set; }
        public int numberOfCopy { get; set; }
        public bool isRunQueueNumber { get; set; }
        public InstallmentData installmentReceiptOverride { get; set; }
        public string receiptDateTimeOverride { get; set; }
        public bool isViaWebview { get; set; }
    }
}
