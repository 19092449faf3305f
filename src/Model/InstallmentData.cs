/*
 * Plain classes for one installment of a payment plan: amount paid, balance still owed, due date
 * and paid state, plus the pay type, price and member type of its segments.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Windows;

namespace solbeto.Model
{
    public class InstallmentData
    {
        public string _id { get; set; }
        public int installment_number { get; set; }
        public string transaction_ref { get; set; }
        public string receipt_ref { get; set; }
        public double amount_pay { get; set; }
        public double balance_owed { get; set; }
        public int segment_type { get; set; }
        /// <summary>
        /// A single detail and a list of details are both kept, and nothing here ties one to the
        /// other, so either may be left null.
        /// </summary>
        public SegmentDetailType segment_detail_type { get; set; }
        public List<SegmentDetailType> segment_detail_type_list { get; set; }
        public string due_date { get; set; }
        public bool pay_status { get; set; }
        public string note { get; set; }
    }

    public class SegmentDetailType
    {
        public int pay_type { get; set; }
        public double price { get; set; }
        public int member_type { get; set; }
    }

}
