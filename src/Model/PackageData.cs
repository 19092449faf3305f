using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class PackageData : RealmObject
    {
        /// <summary>
        /// A new instance has every limit at 0 and every feature flag false.
        /// </summary>
        public int auto_backup { get; set; }
        public bool cash_machine_enable { get; set; }
        public bool cctv_enable { get; set; }
        public bool customer_display_banner { get; set; }
        public bool digital_scale_auto_add_product_to_cart_enable { get; set; }
        public bool e_menu_enable { get; set; }
        public bool edc_enable { get; set; }
        /// <summary>
        /// A reference to another object, so changes to it are shared.
        /// </summary>
        public ExtraPackage extra_package { get; set; }
        /// <summary>
        /// Per-package limits held as plain ints, with nothing here stopping negative values.
        /// </summary>
        public int limit_restaurant_device_for_order { get; set; }
        public int limit_restaurant_display { get; set; }
        public int limit_restaurant_printer { get; set; }
        public int limit_restaurant_table { get; set; }
        public double limit_size { get; set; }
        public string name { get; set; }
        public bool oblarex_extra_enable { get; set; }
        public int package_level { get; set; }
        public bool restaurant_mode { get; set; }
    }
}
