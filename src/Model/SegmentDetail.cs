using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// Several detail links sit side by side. Nothing here makes only one of them set; the others
    /// may be null.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class SegmentDetail : RealmObject
    {
        public string approval_code { get; set; }
        public BankDetail bank_detail { get; set; }
        public string bank_id { get; set; }
        public string batch_number { get; set; }
        public CreditCard credit_detail { get; set; }
        public string credit_type_id { get; set; }
        public EDCPayment edc_detail { get; set; }
        public double exchange_payment { get; set; }
        public FoodDelivery food_delivery_detail { get; set; }
        public string food_delivery_id { get; set; }
        public string last_4_digits { get; set; }
        public Member member { get; set; }
        public int member_type { get; set; }
        public string merchant_id { get; set; }
        public string merchant_number { get; set; }
        public double new_total_paid { get; set; }
        public string note { get; set; }
        public OnlinePayment online_pay_detail { get; set; }
        public string online_pay_id { get; set; }
        /// <summary>
        /// pay_type and member_type are plain ints with no enum or range check here.
        /// </summary>
        public int pay_type { get; set; }
        public double price { get; set; }
        public string reference_number { get; set; }
        public ExchangeRateData selected_exchange_rate { get; set; }
        public string terminal_id { get; set; }
        /// <summary>
        /// timestamp is text; no format is enforced.
        /// </summary>
        public string timestamp { get; set; }
        public string trace_number { get; set; }
    }
}
