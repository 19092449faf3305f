namespace solbeto.Model
{
    public class ReceiptSnapshot
    {
    }
}
