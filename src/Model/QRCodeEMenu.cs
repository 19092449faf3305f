namespace solbeto.Model
{
    public class QRCodeEMenu
    {
    }
}
