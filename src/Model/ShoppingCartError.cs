namespace solbeto.Model
{
    public class ShoppingCartError
    {
    }
}
