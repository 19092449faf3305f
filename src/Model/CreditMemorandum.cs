namespace solbeto.Model
{
    public class CreditMemorandum
    {
        /// <summary>
        /// Carries the member twice, as member and member_detail, alongside the credited
        /// transaction.
        /// </summary>
        public Member member { get; set; }
        public Member member_detail { get; set; }
        public TransactionHistory transaction { get; set; }
        public string note { get; set; }
        public string status { get; set; }
        public string reference_id { get; set; }
    }
}
