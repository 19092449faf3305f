namespace solbeto.Model
{
    public class TaxInvoiceAbbreviateData
    {
    }
}
