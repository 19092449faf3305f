namespace solbeto.Model
{
    public class PaymentChannelTabValue
    {
    }
}
