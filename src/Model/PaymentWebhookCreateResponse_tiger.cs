namespace solbeto.Model
{
    public class PaymentWebhookCreateResponse_tiger
    {
    }
}
