namespace solbeto.Model
{
    public class SummaryReport
    {
    }
}
