/*
 * A plain, non-Realm summary of an abbreviated tax invoice; the related transaction is held only
 * as a string, not as a linked object.
 */
using PropertyChanged;

namespace solbeto.Model
{
    public class TransactionTaxInvoiceAbbreviate
    {
        public string _id { get; set; }

        public string code { get; set; }

        public string etax_code { get; set; }

        public string codeTmp { get; set; }

        public string create { get; set; }

        public string note { get; set; }

        public string transaction { get; set; }

        public double discount { get; set; }

        public bool cancel { get; set; }

    }

}
