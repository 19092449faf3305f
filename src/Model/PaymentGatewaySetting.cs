namespace solbeto.Model
{
    public class PaymentGatewaySetting
    {

    }
}
