namespace solbeto.Model
{
    public class SummaryOnlinePayment
    {

    }
}
