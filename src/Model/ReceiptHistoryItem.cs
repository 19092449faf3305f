using System.Collections.Generic;

namespace solbeto.Model
{
    public class ReceiptHistoryItem
    {
        public TransactionHistory transaction { get; set; }
        public List<Installment> installments_history { get; set; }
        public Installment installment { get; set; }
        public Staff staff_detail { get; set; }
        public string code { get; set; }
        /// <summary>
        /// create is kept as text; no date format is enforced here.
        /// </summary>
        public string create { get; set; }
    }
}
