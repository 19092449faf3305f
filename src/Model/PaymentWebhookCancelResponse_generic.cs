namespace solbeto.Model
{
    /// <summary>
    /// Same fields as PaymentWebhookCancelResponse_creatus, kept as a distinct type.
    /// </summary>
    public class PaymentWebhookCancelResponse_generic
    {
        public bool success { get; set; }
        public string message { get; set; }
        public string error { get; set; }
    }
}
