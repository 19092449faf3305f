using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// Report totals with one double per payment channel, plus the sale, rounding, discount and
    /// cancel totals. The three lists hold the single payments of the online, EDC and food-delivery
    /// channels.
    /// </summary>
    public class SummaryReport
    {
        public List<SummaryOnlinePayment> online_payment_list { get; set; }
        public List<SummaryEDCPayment> edc_payment_list { get; set; }
        public List<SummaryFoodDeliveryPayment> food_delivery_list { get; set; }
        public double cash { get; set; }
        public double transfer { get; set; }
        public double qr_code { get; set; }
        public double qr_kbank { get; set; }
        public double qr_beam { get; set; }
        public double online_payment { get; set; }
        public double credit { get; set; }
        public double debit { get; set; }
        public double sell_on_credit { get; set; }
        public double shopee { get; set; }
        public double lazada { get; set; }
        public double tiktok { get; set; }
        public double tap_to_pay { get; set; }
        public double edc { get; set; }
        public double food_delivery { get; set; }
        public double sale { get; set; }
        public double rounding { get; set; }
        public double discount { get; set; }
        public double sale_cancel { get; set; }
        public double sale_exclude_cancel { get; set; }
    }
}
