namespace solbeto.Model
{
    public class TransactionData_cauley
    {
        public string status { get; set; }
        public string paymentNo { get; set; }
        public double amount { get; set; }
        /// <summary>
        /// totalPay is a string, while amount, change, cashIn and cashOut are doubles. Parse it
        /// before doing arithmetic.
        /// </summary>
        public string totalPay { get; set; }
        public double change { get; set; }
        public string remark { get; set; }
        public string transId { get; set; }
        public long id { get; set; }
        public double cashIn { get; set; }
        public double cashOut { get; set; }
        public string message { get; set; }
    }
}
