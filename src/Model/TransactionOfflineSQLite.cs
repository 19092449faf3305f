/*
 * A plain data holder for a sale transaction with no base class and no attributes, so Realm does
 * not persist it. Nested parts such as the order list, promotions, staff, buyer, shipping details
 * and currency are held as strings rather than linked objects, while totals, discounts and
 * rounding settings are doubles and ints.
 */
using Realms;

namespace solbeto.Model
{
    public class TransactionOfflineSQLite
    {
        public string transaction_id { get; set; }

        public string code { get; set; }

        public string codeTmp { get; set; }

        public string _id { get; set; }

        /// <summary>
        /// The overall discount and the three source-specific discounts below are separate stored
        /// values, and nothing in this class keeps them consistent with each other.
        /// </summary>
        public double discount { get; set; }

        public double discount_by_points { get; set; }

        public double discount_by_promotion { get; set; }

        public double discount_by_bill { get; set; }

        public bool point_status { get; set; }

        public double tax_percent { get; set; }

        public double total_weight { get; set; }

        public double sub_total { get; set; }

        public double sub_total_exclude_vat { get; set; }

        public double grand_total { get; set; }

        public double paid { get; set; }

        public double change { get; set; }

        public string order_list { get; set; }

        public string promotions { get; set; }

        public string staff { get; set; }

        public string buyer { get; set; }

        public string staff_detail { get; set; }

        public string cash_register { get; set; }

        public string buyer_detail { get; set; }

        public string timestamp { get; set; }

        public string status { get; set; }

        public string comment { get; set; }

        public bool tax_invoice { get; set; }

        public bool register_vat { get; set; }

        public int segment_type { get; set; }

        public string segment_detail_type { get; set; }

        public string segment_detail_type_list { get; set; }

        public string log { get; set; }

        public bool sumvat { get; set; }

        public string return_date { get; set; }

        public bool ceiling_status { get; set; }

        /// <summary>
        /// Each rounding setting is a pair: an int rule selector followed by its double value. This
        /// pair is for the order price, and the general, order-discount and discount pairs follow.
        /// </summary>
        public int order_price_rounding_rule { get; set; }

        public double order_price_rounding_rule_value { get; set; }

        public int rounding_rule { get; set; }

        public double rounding_rule_value { get; set; }

        public int order_discount_rounding_rule { get; set; }

        public double order_discount_rounding_rule_value { get; set; }

        public int discount_rounding_rule { get; set; }

        public double discount_rounding_rule_value { get; set; }

        /// <summary>
        /// Stored as a plain value, not computed here from the rounding rules above.
        /// </summary>
        public double rounding_amount { get; set; }

        public double number_of_order_list { get; set; }

        public string shipping_information { get; set; }

        public string reference_quotation { get; set; }

        public string reference_credit_delivery { get; set; }

        public string version { get; set; }

        public string platform { get; set; }

        public double service_charge_percent { get; set; }

        public double service_charge_total { get; set; }

        public double before_service_charge { get; set; }

        public string foreign_exchange { get; set; }

        public string sales_channel { get; set; }

        public string shopping_cart { get; set; }

        public string currency { get; set; }

        public bool multi_channel_payment { get; set; }

        public string client_uuid { get; set; }

        public bool product_tax_inclusive { get; set; }

        public bool enable_avoid_vat { get; set; }

        public bool is_have_sku_product { get; set; }

        /// <summary>
        /// Like the other bool flags except setting_shop_tax_inclusive, this starts false on a new
        /// instance until a caller sets it.
        /// </summary>
        public bool isSync { get; set; }

        public string actual_staff_detail { get; set; }

        public string start_timestamp { get; set; }

        public string table_name { get; set; }

        public int vat_layout { get; set; }

        public int version_code { get; set; }

        public double total_vat { get; set; }

        /// <summary>
        /// This is the only property with an initializer, so a new instance reads true here unless
        /// a caller sets it otherwise.
        /// </summary>
        public bool setting_shop_tax_inclusive { get; set; } = true;

        public double rounding_amount_exclude_vat { get; set; }

        /// <summary>
        /// The fee itself is a string, while its totals below are doubles, one with VAT and one
        /// without.
        /// </summary>
        public string merchant_fee { get; set; }

        public double merchant_fee_total { get; set; }

        public double merchant_fee_total_exclude_vat { get; set; }

    }

}
