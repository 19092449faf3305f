namespace solbeto.Model
{
    /// <summary>
    /// One entry of PaymentWebhookData_tiger.orders_payment_details: its payment type and the
    /// amount received.
    /// </summary>
    public class PaymentDetail
    {
        public string payment_type { get; set; }
        public double received_amount { get; set; }
    }
}
