namespace solbeto.Model
{
    public class DeliveryInvoice
    {
    }
}
