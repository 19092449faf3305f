namespace solbeto.Model
{
    public class PaymentData_tigerstandalone
    {
    }
}
