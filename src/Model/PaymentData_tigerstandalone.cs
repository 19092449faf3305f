namespace solbeto.Model
{
    /// <summary>
    /// The data payload of PaymentEnvelope_tigerstandalone. cashIn and cashOut are strings, while
    /// amount and totalPay are doubles, so parse them before comparing.
    /// </summary>
    public class PaymentData_tigerstandalone
    {
        public string status { get; set; }
        public string paymentNo { get; set; }
        public double amount { get; set; }
        public double totalPay { get; set; }
        public PaymentChange_tigerstandalone change { get; set; }
        public string remark { get; set; }
        public string transId { get; set; }
        public long id { get; set; }
        public string cashIn { get; set; }
        public string cashOut { get; set; }
        public string message { get; set; }
    }
}
