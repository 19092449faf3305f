using System.Collections.Generic;
using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// Shop settings as stored in Realm. Property names are the schema names, so renaming one
    /// changes the schema.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class Shop : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public string address { get; set; }
        public bool barcode_status { get; set; }
        public string branch { get; set; }
        public string company_name { get; set; }
        public Country country { get; set; }
        public ShopCurrency currency { get; set; }
        /// <summary>
        /// Realm lists are get-only; change their contents instead of assigning.
        /// </summary>
        public IList<string> customer_display_banner_images { get; } = new List<string>();
        public string dbname { get; set; }
        public EcommerceSetting ecommerce_setting { get; set; }
        public bool enable_auto_member { get; set; }
        public bool enable_compel_denomination { get; set; }
        public bool enable_customer_display_banner { get; set; }
        public bool enable_ecommerce { get; set; }
        public bool enable_required_member_phone { get; set; }
        /// <summary>
        /// exchange_point, exchange_price and get_price_per_point are doubles. Nothing here checks
        /// their range, and zero is not rejected.
        /// </summary>
        public double exchange_point { get; set; }
        public double exchange_price { get; set; }
        public double get_price_per_point { get; set; }
        public string image { get; set; }
        /// <summary>
        /// index is an int; uniqueness is not enforced here.
        /// </summary>
        public int index { get; set; }
        public bool is_access { get; set; }
        public IList<LevelPricePoint> level_price_point { get; } = new List<LevelPricePoint>();
        public double member_point_per_price { get; set; }
        public bool member_point_status { get; set; }
        public string member_point_type { get; set; }
        public string merchant_id { get; set; }
        public bool merge_bill { get; set; }
        public string name { get; set; }
        public NoticationConfig notification_config { get; set; }
        public bool notification_enables { get; set; }
        public string notification_name { get; set; }
        public string notification_token { get; set; }
        public bool on_food_delivery { get; set; }
        public bool on_online_pay { get; set; }
        public bool on_pay_card { get; set; }
        public bool on_tranfer { get; set; }
        public PrintingTemplate printing_template { get; set; }
        public bool product_tax_inclusive { get; set; }
        public string qrcode_receipt { get; set; }
        /// <summary>
        /// reference_time is text; no format is enforced.
        /// </summary>
        public string reference_time { get; set; }
        public bool register_vat { get; set; }
        public bool sales_system { get; set; }
        public bool show_out_of_stock { get; set; }
        public string tax_id { get; set; }
        public string telephone { get; set; }
        public bool update_product_price { get; set; }
        public int vat_layout { get; set; }
        /// <summary>
        /// vat_rate is a double. This class does not say whether 7 or 0.07 means seven percent.
        /// </summary>
        public double vat_rate { get; set; }
        public bool allow_sell_out_of_stock { get; set; }
        public bool category_sort { get; set; }
        public bool custom_reorder { get; set; }
        public int discount_type { get; set; }
        public string email { get; set; }
        public bool enable_best_seller { get; set; }
        public bool enable_decimal { get; set; }
        public bool enable_relation_price { get; set; }
        public bool enable_scan_barcode_product { get; set; }
    }
}
