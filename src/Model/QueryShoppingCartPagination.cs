namespace solbeto.Model
{
    public class QueryShoppingCartPagination
    {
    }
}
