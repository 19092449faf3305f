using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// Sales figures of a clock schedule for staff_detail: payment lists and totals per channel,
    /// and quantities sold per order line and category.
    /// </summary>
    public class SummaryClockSchedule
    {
        public double sale { get; set; }
        public double rounding { get; set; }
        public List<SummaryOnlinePayment> online_payment_list { get; set; }
        public List<SummaryEDCPayment> edc_payment_list { get; set; }
        public List<SummaryFoodDeliveryPayment> food_delivery_list { get; set; }
        public List<SummaryQuantity> summary_order_list { get; set; }
        public List<SummaryQuantity> summary_category { get; set; }
        public double online_payment { get; set; }
        public double edc { get; set; }
        public double food_delivery { get; set; }
        public double sale_exclude_cancel { get; set; }
        public double discount { get; set; }
        public Staff staff_detail { get; set; }
    }
}
