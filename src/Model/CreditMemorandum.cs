namespace solbeto.Model
{
    public class CreditMemorandum
    {
        public string member { get; set; }
        public Member member_detail { get; set; }
        public TransactionData transaction { get; set; }
        public string note { get; set; }
        public string status { get; set; }
        public string reference_id { get; set; }
    }
}
