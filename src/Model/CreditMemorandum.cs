namespace solbeto.Model
{
    public class CreditMemorandum
    {
    }
}
