namespace solbeto.Model
{
    public class TaxInvoiceUsingTransactionHistory
    {
        public string code { get; set; }
        public TransactionHistory transaction { get; set; }
        public Member member_detail { get; set; }
        public bool paid { get; set; }
        public string _id { get; set; }
        public int create_from { get; set; }
        public string note { get; set; }
        public string status { get; set; }
        public string create { get; set; }
    }
}
