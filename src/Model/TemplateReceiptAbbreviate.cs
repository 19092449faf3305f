using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class TemplateReceiptAbbreviate : RealmObject
    {
        public IndexObject bill_note { get; set; }
        public IndexObject bill_rounding { get; set; }
        public IndexObject bill_total { get; set; }
        public IndexObject cash { get; set; }
        public IndexObject credit_card { get; set; }
        public IndexObject customer { get; set; }
        public IndexObject debit_card { get; set; }
        public IndexObject discount_total { get; set; }
        public IndexObject net_total { get; set; }
        public IndexObject online { get; set; }
        public IndexObject payment_type { get; set; }
        public IndexObject product_note { get; set; }
        public IndexObject product_topping { get; set; }
        public IndexObject qrcode { get; set; }
        public IndexObject qrcode_kbank { get; set; }
        public IndexObject receipt_title { get; set; }
        public IndexObject sell_on_credit { get; set; }
        public IndexObject service_charge { get; set; }
        public IndexObject staff { get; set; }
        public IndexObject transfer { get; set; }
    }
}
