namespace solbeto.Model
{
    public class OrderListPrintRequest
    {
    }
}
