namespace solbeto.Model
{
    public class PaymentWebhookCreateResponse_tiger
    {
        public int success { get; set; }
        public BeamQrData data { get; set; }
    }
}
