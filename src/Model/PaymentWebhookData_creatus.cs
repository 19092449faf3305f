namespace solbeto.Model
{
    /// <summary>
    /// amount and cashin are doubles, so compare them with a tolerance rather than ==.
    /// </summary>
    public class PaymentWebhookData_creatus
    {
        public long id { get; set; }
        public string reqID { get; set; }
        public double amount { get; set; }
        public double cashin { get; set; }
        public string status { get; set; }
    }
}
