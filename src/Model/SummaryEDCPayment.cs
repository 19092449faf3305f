namespace solbeto.Model
{
    public class SummaryEDCPayment
    {

    }
}
