using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// A promotion or coupon applied to the current order: which promotion, the products it takes,
    /// how many times it applies (qty, at most qty_max) and the largest discount it gives.
    /// </summary>
    public class DiscountExtra
    {
        public string _id { get; set; }
        public string title { get; set; }
        public string start_date { get; set; }
        public string end_date { get; set; }
        public string type { get; set; }
        public List<Product> inputProducts { get; set; }
        public double discount_max { get; set; }
        public double qty { get; set; }
        public double qty_max { get; set; }
    }
}
