namespace solbeto.Model
{
    public class OrderStickerSetting
    {
    }
}
