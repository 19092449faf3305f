namespace solbeto.Model
{
    public class PaymentOption
    {
    }
}
