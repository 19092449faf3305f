namespace solbeto.Model
{
    /// <summary>
    /// The columns of the PauseSales table: the scalar fields of PauseSale. The lists and the
    /// group are stored as their serialized *_list / group_string text.
    /// </summary>
    public class PauseSaleSQLite
    {
        /// <summary>
        /// Property names are the PauseSales column names. PauseSaleForSummaryTopic selects by the
        /// same names, so a rename here must also be made there.
        /// </summary>
        public string _id { get; set; }
        public string actual_staff_detail { get; set; }
        /// <summary>
        /// The alerts as text. PauseSaleMQTT carries alert as a List&lt;string&gt; instead, so
        /// moving between the two needs a conversion.
        /// </summary>
        public string alert_list { get; set; }
        public int amount { get; set; }
        public double before_service_charge { get; set; }
        public double bill_discount { get; set; }
        public int buffetTableTimeLimit { get; set; }
        public string cash_register { get; set; }
        public string createAt { get; set; }
        public int customer_amount { get; set; }
        public double discount_all { get; set; }
        public string discount_coupon { get; set; }
        public double discount_point { get; set; }
        public double discount_rate { get; set; }
        public int discount_type { get; set; }
        public bool enable_avoid_vat { get; set; }
        public bool from_restaurant_mode { get; set; }
        public string group_string { get; set; }
        public int increment_number { get; set; }
        public bool is_selected { get; set; }
        public bool is_use_service_charge { get; set; }
        public string member { get; set; }
        public string merchant_fee { get; set; }
        public double merchant_fee_total { get; set; }
        public double merchant_fee_total_exclude_vat { get; set; }
        public string name { get; set; }
        /// <summary>
        /// A column of its own that is not derived from name, so it does not follow when name
        /// changes.
        /// </summary>
        public int name_length { get; set; }
        public double new_point { get; set; }
        public string note { get; set; }
        public string point_history_list { get; set; }
        public string product_list { get; set; }
        public double promotion_discount { get; set; }
        public int queue_number { get; set; }
        public string reference_receipt_code { get; set; }
        public string request_staff { get; set; }
        public double rounding_amount { get; set; }
        public double rounding_amount_exclude_vat { get; set; }
        public int rounding_rule { get; set; }
        public string selected_buffet_promotion_id { get; set; }
        public string selected_buffet_promotion_title { get; set; }
        public double service_charge_percent { get; set; }
        public double service_charge_rate { get; set; }
        public double service_charge_total { get; set; }
        public string staff { get; set; }
        /// <summary>
        /// The same name and text type as in PauseSaleMQTT and PauseSaleForSummaryTopic, so the
        /// value passes between them without conversion.
        /// </summary>
        public string sub_table_list { get; set; }
        public double sub_total { get; set; }
        public double sub_total_exclude_vat { get; set; }
        public double sub_total_include_vat { get; set; }
        public int table_no { get; set; }
        public string target_table { get; set; }
        public string timestamp { get; set; }
        public string timestamp_android { get; set; }
        public string title { get; set; }
        public double total { get; set; }
        public double total_vat { get; set; }
        public string transaction_id_list { get; set; }
        public double use_point_value { get; set; }
    }
}
