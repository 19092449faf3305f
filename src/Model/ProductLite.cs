namespace solbeto.Model
{
    public class ProductLite
    {
    }
}
