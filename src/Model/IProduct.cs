/*
 * Describes a product as a flat set of snake_case properties: catalogue data such as price, cost,
 * stock, unit, category and barcode, and per-order figures such as selected quantity, discounts,
 * VAT, toppings, notes and weight. Collection members have only getters, so callers cannot replace
 * a list through this interface, only change what it holds. The interface holds no logic, so how
 * totals follow from price, discount and VAT is left to implementers.
 */
using solbeto.Model.Enum;
using System.Collections.Generic;

namespace solbeto.Model
{
    public interface IProduct
    {
        string _id { get; set; }
        int index { get; set; }
        string image { get; set; }
        /// <summary>
        /// stock is a double, so fractional quantities are representable; unlimited_stock is a
        /// separate flag, so stock keeps whatever value was set even when that flag is true.
        /// </summary>
        double stock { get; set; }
        double weight { get; set; }
        string name { get; set; }
        bool enable_sub_name { get; set; }
        string sub_name { get; set; }
        double price { get; set; }
        double vendor_product_price { get; set; }
        bool price_levels_status { get; set; }
        bool status_received_price_levels { get; set; }
        IList<ProductPriceLevel> price_levels { get; }
        double wholesale_price { get; set; }
        double min_wholesale_price { get; set; }
        bool status_wholesale_price { get; set; }
        double special_price { get; set; }
        double cost { get; set; }
        string place { get; set; }
        string detail_product { get; set; }
        double min_stock { get; set; }
        bool status_kit { get; set; }
        bool status_serial_number { get; set; }
        bool delete { get; set; }
        /// <summary>
        /// discount_type is a plain int, so any integer can be stored; nothing here ties it to the
        /// DiscountType enum or checks its range.
        /// </summary>
        int discount_type { get; set; }
        double cost_discount_price { get; set; }
        double ceiling_discount_price { get; set; }
        bool discount_status { get; set; }
        int barcode_input_type { get; set; }
        int category_index { get; set; }
        int global_index { get; set; }
        string code { get; set; }
        Category category { get; set; }
        Unit unit { get; set; }
        string lastupdate { get; set; }
        IList<SerialNumber> serial_numbers { get; }
        string barcode_code { get; set; }
        ProductRelation relation { get; set; }
        bool status_relation { get; set; }
        bool unlimited_stock { get; set; }
        bool attribute_status { get; set; }
        IList<ProductSKUList> sku_list { get; }
        IList<WholeSalePrice> wholesale_price_list { get; }
        double wholesale_minimum_order { get; set; }
        bool status_received_wholesale_price { get; set; }
        string converted_to { get; set; }
        bool quick_sale_status { get; set; }
        string quick_sale_code { get; set; }
        string quick_sale_original_name { get; set; }
        bool exclude_vat { get; set; }
        double promotion_discount { get; set; }
        bool status_topping { get; set; }
        bool enable_topping { get; set; }
        IList<CategoryTopping> category_toppings { get; }
        string topping_code { get; set; }
        IList<ProductTopping> topping_in_order { get; }
        bool enable_rounding { get; set; }
        double rounding_amount { get; set; }
        bool product_tax_inclusive { get; set; }
        ProductWholesalePriceGroupData wholesale_price_group { get; set; }
        double vat_per_unit { get; set; }
        bool hasPromotion { get; set; }
        /// <summary>
        /// These totals and per-unit prices are ordinary settable properties that nothing here
        /// computes, so whoever changes price, discount or VAT must also refresh them or they go
        /// stale.
        /// </summary>
        double total_paid { get; set; }
        double price_include_discount { get; set; }
        double price_include_vat { get; set; }
        double total_price_include_discount { get; set; }
        double total_price_not_include_discount { get; set; }
        double total_price_include_discount_exclude_vat { get; set; }
        double total_price_exclude_discount_exclude_vat { get; set; }
        double selected_stock { get; set; }
        bool show_view_selected { get; set; }
        double price_per_unit { get; set; }
        double total_discount { get; set; }
        bool is_update_price_order_lines { get; set; }
        double price_before_update { get; set; }
        double cost_before_update { get; set; }
        string digital_weight_code { get; set; }
        bool status_digital_weight { get; set; }
        /// <summary>
        /// note_in_order is a get-only list while note_display is a separate settable string, so
        /// the two can differ unless an implementer derives one from the other.
        /// </summary>
        IList<string> note_in_order { get; }
        string note_display { get; set; }
        bool is_text_decoration { get; set; }
        double total_topping_price { get; set; }
        bool not_ready_for_sale { get; set; }
        bool status_received_relation_price { get; set; }
        RelationPriceProduct relation_price_from_product { get; set; }
        bool enable_relation_price { get; set; }
        string color_code { get; set; }
        int display_mode { get; set; }
        bool status_edited_price { get; set; }
        double cost_topping { get; set; }
        double cost_final { get; set; }
        double total_cost { get; set; }
        double price_exclude_discount { get; set; }
        double total_price_exclude_discount { get; set; }
        bool best_selling_product { get; set; }
        WeightInfo weight_info { get; set; }
        bool is_exempt_from_weighting { get; set; }
        bool enable_service_charge { get; set; }
        double service_charge_amount { get; set; }
        string service_charge_code { get; set; }
        Staff staff_in_charge { get; set; }
        IList<ProductAttribute> attribute { get; }
    }
}
