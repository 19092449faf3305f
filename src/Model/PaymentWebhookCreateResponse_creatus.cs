namespace solbeto.Model
{
    /// <summary>
    /// A create reply. It carries error, but unlike the dispense reply it has no message or wipId.
    /// </summary>
    public class PaymentWebhookCreateResponse_creatus
    {
        public bool success { get; set; }
        public string error { get; set; }
        public PaymentWebhookData_creatus data { get; set; }
    }
}
