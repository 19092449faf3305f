namespace solbeto.Model
{
    public class TaxInvoiceUsingTransactionHistory
    {
    }
}
