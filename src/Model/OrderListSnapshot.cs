namespace solbeto.Model
{
    public class OrderListSnapshot
    {
    }
}
