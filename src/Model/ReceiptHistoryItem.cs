namespace solbeto.Model
{
    public class ReceiptHistoryItem
    {
    }
}
