namespace solbeto.Model
{
    public class TransactionData_cauley
    {
    }
}
