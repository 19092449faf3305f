using System.Collections.Generic;
using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class ReceiptInvoice : RealmObject
    {
        /// <summary>
        /// No primary key, unlike ReceiptInvoiceExcludeTransaction, so it cannot be updated by id.
        /// </summary>
        public string code { get; set; }
        public IList<Installment> installments_history { get; } = new List<Installment>();
        public string reference_id { get; set; }
        public TransactionData transaction { get; set; }
    }
}
