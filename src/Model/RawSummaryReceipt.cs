namespace solbeto.Model
{
    public class RawSummaryReceipt
    {
    }
}
