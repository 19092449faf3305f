using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class ReferenceTaxInvoiceAbbreviate : RealmObject
    {
        /// <summary>
        /// _id here is not a primary key, so duplicates are allowed.
        /// </summary>
        public string _id { get; set; }
        public string code { get; set; }
        public string codeTmp { get; set; }
        public string etax_code { get; set; }
    }
}
