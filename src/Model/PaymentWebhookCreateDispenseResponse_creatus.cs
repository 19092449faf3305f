namespace solbeto.Model
{
    /// <summary>
    /// Unlike PaymentWebhookCreateResponse_creatus, this has message and wipId but no error field.
    /// </summary>
    public class PaymentWebhookCreateDispenseResponse_creatus
    {
        public bool success { get; set; }
        public string message { get; set; }
        public long wipId { get; set; }
        public PaymentWebhookData_creatus data { get; set; }
    }
}
