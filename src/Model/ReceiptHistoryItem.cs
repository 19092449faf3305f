namespace solbeto.Model
{
    public class ReceiptHistoryItem
    {
        public TransactionData transaction { get; set; }
        public string installments_history { get; set; }
        public string installment { get; set; }
        public string staff_detail { get; set; }
        public string code { get; set; }
        public string create { get; set; }
    }
}
