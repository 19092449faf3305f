namespace solbeto.Model
{
    /// <summary>
    /// Carries only the transaction and note, with no code, status or member.
    /// </summary>
    public class TaxInvoiceAbbreviateData
    {
        public TransactionData transaction { get; set; }
        public string note { get; set; }
    }
}
