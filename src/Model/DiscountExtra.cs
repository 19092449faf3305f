namespace solbeto.Model
{
    public class DiscountExtra
    {
    }
}
