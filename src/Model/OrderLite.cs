namespace solbeto.Model
{
    public class OrderLite
    {
    }
}
