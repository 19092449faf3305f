namespace solbeto.Model
{
    /// <summary>
    /// The generic form of the creatus status reply, with PaymentWebhookData_generic as data.
    /// </summary>
    public class PaymentWebhookGetStatusResponse_generic
    {
        public bool success { get; set; }
        public string error { get; set; }
        public PaymentWebhookData_generic data { get; set; }
    }
}
