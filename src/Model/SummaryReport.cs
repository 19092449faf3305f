using System.Collections.Generic;

namespace solbeto.Model
{
    public class SummaryReport
    {
        public List<string> online_payment_list { get; set; }
        public List<string> edc_payment_list { get; set; }
        public List<string> food_delivery_list { get; set; }
        public double cash { get; set; }
        public IndexObject transfer { get; set; }
        public string qr_code { get; set; }
        public string qr_kbank { get; set; }
        public string qr_beam { get; set; }
        public string online_payment { get; set; }
        public string credit { get; set; }
        public string debit { get; set; }
        public IndexObject sell_on_credit { get; set; }
        public string shopee { get; set; }
        public string lazada { get; set; }
        public string tiktok { get; set; }
        public string tap_to_pay { get; set; }
        public string edc { get; set; }
        public string food_delivery { get; set; }
        public string sale { get; set; }
        public string rounding { get; set; }
        public double discount { get; set; }
        public string sale_cancel { get; set; }
        public string sale_exclude_cancel { get; set; }
    }
}
