namespace solbeto.Model
{
    public class TransactionData_cauley
    {
        public string status { get; set; }
        public string paymentNo { get; set; }
        public string amount { get; set; }
        public string totalPay { get; set; }
        public double change { get; set; }
        public string remark { get; set; }
        public string transId { get; set; }
        public string id { get; set; }
        public string cashIn { get; set; }
        public string cashOut { get; set; }
        public string message { get; set; }
    }
}
