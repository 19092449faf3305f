namespace solbeto.Model
{
    public class PaymentWebhookGetBalanceResponse_creatus
    {
        public BeamQrData data { get; set; }
        public int success { get; set; }
    }
}
