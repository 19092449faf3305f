using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// The fields of a held bill's order line that count when telling whether the bill was
    /// edited (Utility.HasDifferencesUsingReflection compares product_list through it).
    /// </summary>
    public class OrderLiteForDiffPauseSale
    {
        public string _id { get; set; }
        public string order_id { get; set; }
        public string name { get; set; }
        public double stock { get; set; }
        public double price { get; set; }
        public double special_price { get; set; }
        public double total_topping_price { get; set; }
        public bool discount_status { get; set; }
        public int discount_type { get; set; }
        public double cost_discount_price { get; set; }
        public List<ProductToppingLite> topping_in_order { get; set; }
        public List<string> note_in_order { get; set; }
    }
}
