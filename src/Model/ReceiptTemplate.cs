namespace solbeto.Model
{
    public class ReceiptTemplate
    {
    }
}
