namespace solbeto.Model
{
    public class SummaryMemberPoint
    {
    }
}
