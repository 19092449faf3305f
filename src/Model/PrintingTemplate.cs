using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// Both members are Realm links, and either may be null.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class PrintingTemplate : RealmObject
    {
        public TemplateReceiptAbbreviate receipt_abbreviate { get; set; }
        public TemplateTaxInvoiceAbbreviate tax_invoice_abbreviate { get; set; }
    }
}
