namespace solbeto.Model
{
    public class PaymentWebhookCreateResponse_tiger
    {
        /// <summary>
        /// success is an int here, not a bool as in the other create replies.
        /// </summary>
        public int success { get; set; }
        public PaymentWebhookData_tiger data { get; set; }
    }
}
