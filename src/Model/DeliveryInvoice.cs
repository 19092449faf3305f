namespace solbeto.Model
{
    public class DeliveryInvoice
    {
        public TransactionData transaction { get; set; }
        public bool paid { get; set; }
        public string reference_id { get; set; }
        /// <summary>
        /// status and create_from are numeric codes.
        /// </summary>
        public int status { get; set; }
        /// <summary>
        /// A string here; the full Member record is carried in member_detail.
        /// </summary>
        public string member { get; set; }
        public Member member_detail { get; set; }
        public int create_from { get; set; }
        public string note { get; set; }
        public string code { get; set; }
    }
}
