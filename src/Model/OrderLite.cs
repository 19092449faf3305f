using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// A held bill's order line as the MQTT payloads carry it: the Product fields that the line
    /// keeps, read from a serialized Product.
    /// </summary>
    public class OrderLite
    {
        /// <summary>
        /// Read from a serialized Product, so any field missing there keeps its default: 0, false
        /// or null.
        /// </summary>
        public string _id { get; set; }
        public string order_id { get; set; }
        public string name { get; set; }
        public double stock { get; set; }
        public double cost { get; set; }
        public double cost_before_update { get; set; }
        public double price { get; set; }
        public double special_price { get; set; }
        public double total_topping_price { get; set; }
        public double price_before_update { get; set; }
        public bool is_update_price_order_lines { get; set; }
        public bool discount_status { get; set; }
        public int discount_type { get; set; }
        public double cost_discount_price { get; set; }
        public ProductGroup group { get; set; }
        public string group_name { get; set; }
        public string sequence_group { get; set; }
        public string sequence_order { get; set; }
        public string quick_sale_original_name { get; set; }
        /// <summary>
        /// The toppings use ProductToppingLite, not the ProductToppingForTransaction type that
        /// Order uses.
        /// </summary>
        public List<ProductToppingLite> topping_in_order { get; set; }
        /// <summary>
        /// The lists stay null, not empty, when absent, so check them before iterating.
        /// </summary>
        public List<SerialNumber> serial_numbers { get; set; }
        public List<ProductSKUList> sku_list { get; set; }
        public List<string> note_in_order { get; set; }
    }
}
