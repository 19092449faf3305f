namespace solbeto.Model
{
    /// <summary>
    /// A flattened Product in which lists and objects are text and some fields change type. price,
    /// selected_stock and the *_before_update fields are strings where Product has doubles.
    /// hidden_e_menu, quick_sale_status and not_ready_for_sale_base are strings,
    /// status_serial_number is an int and exclude_vat a double where Product has bools. Convert
    /// each one when moving values to or from Product.
    /// </summary>
    public class ProductLite
    {
        public string _id { get; set; }
        public string code { get; set; }
        public string barcode_code { get; set; }
        public int barcode_input_type { get; set; }
        public int index { get; set; }
        public string image { get; set; }
        public string name { get; set; }
        public string price { get; set; }
        public double stock { get; set; }
        public bool attribute_status { get; set; }
        public string color_code { get; set; }
        public int display_mode { get; set; }
        public bool not_ready_for_sale { get; set; }
        public bool isTempPauseSale { get; set; }
        public bool best_selling_product { get; set; }
        public string selected_stock { get; set; }
        public bool show_view_selected { get; set; }
        public string note_in_order { get; set; }
        public string note_display { get; set; }
        public string topping_in_order { get; set; }
        public string category_toppings { get; set; }
        public string topping_display { get; set; }
        public bool enable_rounding { get; set; }
        public double total_topping_price { get; set; }
        public double special_price { get; set; }
        public string price_before_update { get; set; }
        public string cost_before_update { get; set; }
        public int status_serial_number { get; set; }
        public string serial_numbers { get; set; }
        public string hidden_e_menu { get; set; }
        public string category { get; set; }
        public int global_index { get; set; }
        public int category_index { get; set; }
        public double exclude_vat { get; set; }
        public string not_ready_for_sale_base { get; set; }
        public string queueCounter { get; set; }
        public bool enable_topping { get; set; }
        public string quick_sale_status { get; set; }
        public bool is_exempt_from_weighting { get; set; }
        public bool enable_service_charge { get; set; }
    }
}
