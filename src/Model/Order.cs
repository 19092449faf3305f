using System.Collections.Generic;
using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// The lists are get-only because Realm requires that of list properties. Change their contents
    /// with Clear and Add rather than replacing them. Each list element must be a primitive or a
    /// Realm object.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class Order : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public bool attribute_status { get; set; }
        public int lineIndex { get; set; }
        public string note_display { get; set; }
        public IList<string> note_in_order { get; } = new List<string>();
        public int number { get; set; }
        public double price { get; set; }
        public double price_include_discount { get; set; }
        public double price_include_vat { get; set; }
        public double price_per_unit { get; set; }
        public IList<SerialNumber> serial_numbers { get; } = new List<SerialNumber>();
        public IList<ProductSKUList> sku_list { get; } = new List<ProductSKUList>();
        public bool status_serial_number { get; set; }
        public bool status_topping { get; set; }
        public double stock { get; set; }
        public IList<ProductToppingForTransaction> topping_in_order { get; } = new List<ProductToppingForTransaction>();
        public double total_discount { get; set; }
        public double total_paid { get; set; }
        public double total_price_include_discount { get; set; }
        public double total_price_not_include_discount { get; set; }
        public double vat_per_unit { get; set; }
        /// <summary>
        /// category, staff_in_charge and unit are references, so editing them edits the shared
        /// object, not a copy.
        /// </summary>
        public Category category { get; set; }
        public string order_id { get; set; }
        public bool enable_topping { get; set; }
        public string topping_code { get; set; }
        public Staff staff_in_charge { get; set; }
        public bool status_digital_weight { get; set; }
        public string digital_weight_code { get; set; }
        public bool quick_sale_status { get; set; }
        public string quick_sale_code { get; set; }
        public string name { get; set; }
        public string code { get; set; }
        public Unit unit { get; set; }
        public string topping_display { get; set; }
    }
}
