namespace solbeto.Model
{
    public class KitchenPauseSale
    {
    }
}
