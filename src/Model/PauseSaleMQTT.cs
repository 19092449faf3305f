using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// The flat form of a held sale sent over MQTT. The lists travel as serialized text
    /// (product_list, sub_table_list) but alert stays a List&lt;string&gt;. It carries fewer fields
    /// than PauseSaleSQLite: it has no group_string, cash_register, point_history_list,
    /// transaction_id_list, target_table or is_selected, so none of those move by this route.
    /// </summary>
    public class PauseSaleMQTT
    {
        public string sub_table_list { get; set; }
        public string _id { get; set; }
        public int table_no { get; set; }
        public string title { get; set; }
        public string name { get; set; }
        public string timestamp { get; set; }
        public string createAt { get; set; }
        public string member { get; set; }
        public string staff { get; set; }
        public string note { get; set; }
        public string product_list { get; set; }
        public int discount_type { get; set; }
        public double discount_rate { get; set; }
        public double use_point_value { get; set; }
        public double discount_point { get; set; }
        public double discount_all { get; set; }
        public int increment_number { get; set; }
        public int queue_number { get; set; }
        public double service_charge_rate { get; set; }
        public double service_charge_percent { get; set; }
        public double before_service_charge { get; set; }
        public double service_charge_total { get; set; }
        public bool is_use_service_charge { get; set; }
        public double sub_total { get; set; }
        public double sub_total_include_vat { get; set; }
        public double sub_total_exclude_vat { get; set; }
        public double rounding_amount { get; set; }
        public double total { get; set; }
        public int customer_amount { get; set; }
        public bool enable_avoid_vat { get; set; }
        public string discount_coupon { get; set; }
        public int amount { get; set; }
        public double bill_discount { get; set; }
        public double promotion_discount { get; set; }
        public double new_point { get; set; }
        public string timestamp_android { get; set; }
        public string actual_staff_detail { get; set; }
        public int rounding_rule { get; set; }
        /// <summary>
        /// A real list here, unlike the alert_list text column of PauseSaleSQLite.
        /// </summary>
        public List<string> alert { get; set; }
        public string selected_buffet_promotion_id { get; set; }
        public string selected_buffet_promotion_title { get; set; }
        public int buffetTableTimeLimit { get; set; }
        public double rounding_amount_exclude_vat { get; set; }
        public string merchant_fee { get; set; }
        public double merchant_fee_total { get; set; }
        public double merchant_fee_total_exclude_vat { get; set; }
        public double total_vat { get; set; }
    }
}
