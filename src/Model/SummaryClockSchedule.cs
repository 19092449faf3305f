using System.Collections.Generic;

namespace solbeto.Model
{
    public class SummaryClockSchedule
    {
        public string sale { get; set; }
        public string rounding { get; set; }
        public List<string> online_payment_list { get; set; }
        public List<string> edc_payment_list { get; set; }
        public List<string> food_delivery_list { get; set; }
        public List<string> summary_order_list { get; set; }
        public string summary_category { get; set; }
        public string online_payment { get; set; }
        public string edc { get; set; }
        public string food_delivery { get; set; }
        public string sale_exclude_cancel { get; set; }
        public double discount { get; set; }
        public string staff_detail { get; set; }
    }
}
