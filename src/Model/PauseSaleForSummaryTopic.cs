namespace solbeto.Model
{
    public class PauseSaleForSummaryTopic
    {

    }
}
