using System.Collections.Generic;
using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// A product as Realm stores it. It also holds per-order fields such as order_id,
    /// note_in_order, topping_in_order, selected_stock and total_paid.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class Product : RealmObject
    {
        /// <summary>
        /// The Realm primary key: it must be unique and cannot be changed once the object is in a
        /// realm.
        /// </summary>
        [PrimaryKey]
        public string _id { get; set; }
        /// <summary>
        /// Realm lists are get-only: add, remove or clear items, never assign a new list. The same
        /// holds for every IList here.
        /// </summary>
        public IList<ProductAttribute> attribute { get; } = new List<ProductAttribute>();
        public bool attribute_status { get; set; }
        public string barcode_code { get; set; }
        public int barcode_input_type { get; set; }
        public bool best_selling_product { get; set; }
        public Category category { get; set; }
        /// <summary>
        /// category_index and global_index are separate fields, so setting one leaves the other
        /// unchanged.
        /// </summary>
        public int category_index { get; set; }
        public IList<CategoryTopping> category_toppings { get; } = new List<CategoryTopping>();
        public double ceiling_discount_price { get; set; }
        public string code { get; set; }
        public string color_code { get; set; }
        public double cost { get; set; }
        public double cost_before_update { get; set; }
        public double cost_discount_price { get; set; }
        public double cost_final { get; set; }
        public double cost_topping { get; set; }
        public string digital_weight_code { get; set; }
        public bool discount_status { get; set; }
        public int discount_type { get; set; }
        public int display_mode { get; set; }
        public bool enable_relation_price { get; set; }
        public bool enable_rounding { get; set; }
        public bool enable_service_charge { get; set; }
        public bool enable_topping { get; set; }
        public bool exclude_vat { get; set; }
        public int global_index { get; set; }
        /// <summary>
        /// group_name is its own field, so changing group does not update it.
        /// </summary>
        public ProductGroup group { get; set; }
        public string group_name { get; set; }
        public bool hasPromotion { get; set; }
        public bool hidden_e_menu { get; set; }
        public string image { get; set; }
        public int index { get; set; }
        public bool isTempPauseSale { get; set; }
        public bool is_exempt_from_weighting { get; set; }
        public bool is_text_decoration { get; set; }
        public bool is_update_price_order_lines { get; set; }
        public string name { get; set; }
        public bool not_ready_for_sale { get; set; }
        public bool not_ready_for_sale_base { get; set; }
        public string note_display { get; set; }
        public IList<string> note_in_order { get; } = new List<string>();
        public string order_id { get; set; }
        public double price { get; set; }
        public double price_before_update { get; set; }
        public double price_exclude_discount { get; set; }
        public double price_include_discount { get; set; }
        public double price_include_vat { get; set; }
        public IList<ProductPriceLevel> price_levels { get; } = new List<ProductPriceLevel>();
        public double price_per_unit { get; set; }
        public double promotion_discount { get; set; }
        public string quick_sale_code { get; set; }
        public string quick_sale_original_name { get; set; }
        public bool quick_sale_status { get; set; }
        public RelationPriceProduct relation_price_from_product { get; set; }
        public double rounding_amount { get; set; }
        public double selected_stock { get; set; }
        public string sequence_group { get; set; }
        public string sequence_order { get; set; }
        public IList<SerialNumber> serial_numbers { get; } = new List<SerialNumber>();
        public double service_charge_amount { get; set; }
        public bool show_view_selected { get; set; }
        public IList<ProductSKUList> sku_list { get; } = new List<ProductSKUList>();
        public double special_price { get; set; }
        public Staff staff_in_charge { get; set; }
        public bool status_digital_weight { get; set; }
        public bool status_edited_price { get; set; }
        public bool status_received_price_levels { get; set; }
        public bool status_received_relation_price { get; set; }
        public bool status_received_wholesale_price { get; set; }
        public bool status_serial_number { get; set; }
        public bool status_wholesale_price { get; set; }
        /// <summary>
        /// A double, like selected_stock, so fractional amounts such as 2.5 are kept.
        /// </summary>
        public double stock { get; set; }
        public string topping_code { get; set; }
        public string topping_display { get; set; }
        public IList<ProductTopping> topping_in_order { get; } = new List<ProductTopping>();
        public double total_cost { get; set; }
        public double total_discount { get; set; }
        public double total_paid { get; set; }
        public double total_price_exclude_discount { get; set; }
        public double total_price_exclude_discount_exclude_vat { get; set; }
        public double total_price_include_discount { get; set; }
        public double total_price_include_discount_exclude_vat { get; set; }
        public double total_price_not_include_discount { get; set; }
        public double total_topping_price { get; set; }
        public Unit unit { get; set; }
        public double vat_per_unit { get; set; }
        public double vendor_product_price { get; set; }
        public double weight { get; set; }
        public WeightInfo weight_info { get; set; }
        public double wholesale_minimum_order { get; set; }
        public ProductWholesalePriceGroupData wholesale_price_group { get; set; }
        public string service_charge_code { get; set; }
        public bool unlimited_stock { get; set; }

        // Only nameof(Product.Name) and the list view's "Name" bindings use this.
        [Ignored]
        [Newtonsoft.Json.JsonIgnore]
        public string Name => name;

        /// <summary>
        /// MemberwiseClone copies each property's reference. The copy therefore shares its lists
        /// and linked objects (category, unit, group, attribute and the rest) with this product, so
        /// an edit to them shows in both.
        /// </summary>
        public Product CreateDeepCopy()
        {
            return (Product)MemberwiseClone();
        }
    }
}
