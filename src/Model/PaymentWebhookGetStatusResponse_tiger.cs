namespace solbeto.Model
{
    /// <summary>
    /// Unlike the other status replies, this has no success or error field.
    /// </summary>
    public class PaymentWebhookGetStatusResponse_tiger
    {
        public PaymentWebhookData_tiger data { get; set; }
    }
}
