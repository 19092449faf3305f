namespace solbeto.Model
{
    public class SummaryReceipt
    {
    }
}
