namespace solbeto.Model
{
    public class PaymentEnvelope_tigerstandalone
    {
    }
}
