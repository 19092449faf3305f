using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class TaxInvoice : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public string code { get; set; }
        public string create { get; set; }
        public int create_from { get; set; }
        public string member { get; set; }
        public Member member_detail { get; set; }
        public string note { get; set; }
        public bool paid { get; set; }
        public string reference_id { get; set; }
        public bool sell_on_credit { get; set; }
        /// <summary>
        /// status is an int here, but TaxInvoiceUsingTransactionHistory.status is a string. Convert
        /// when moving between them.
        /// </summary>
        public int status { get; set; }
        public TransactionData transaction { get; set; }
    }
}
