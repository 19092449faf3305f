namespace solbeto.Model
{
    public class TransactionEnvelope_cauley
    {
    }
}
