namespace solbeto.Model
{
    public class ShopPanelRatio
    {
    }
}
