namespace solbeto.Model
{
    public class TransactionHistory
    {
    }
}
