namespace solbeto.Model
{
    public class GlobalLookupProduct
    {
    }
}
