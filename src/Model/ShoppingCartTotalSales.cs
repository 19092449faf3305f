namespace solbeto.Model
{
    public class ShoppingCartTotalSales
    {

    }
}
