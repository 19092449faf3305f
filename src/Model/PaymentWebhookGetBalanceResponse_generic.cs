namespace solbeto.Model
{
    public class PaymentWebhookGetBalanceResponse_generic
    {

    }
}
