using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// Access flags stored in Realm. Each is a bool, so a flag never set reads as false, meaning no
    /// access. Realm maps properties by name, so renaming a flag loses its stored value unless a
    /// migration carries it over.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class PermissionData : RealmObject
    {
        public bool cancel_bill_not_return_product_access { get; set; }
        public bool cancel_pause_sell_access { get; set; }
        public bool document_access { get; set; }
        public bool document_cancel_staff_edit_access { get; set; }
        public bool document_edit_access { get; set; }
        public bool document_update_status_access { get; set; }
        public bool ecommerce_access { get; set; }
        public bool ecommerce_edit_access { get; set; }
        public bool member_edit_access { get; set; }
        public bool print_summary_access { get; set; }
        public bool sale_on_credit_access { get; set; }
        public bool sale_on_credit_edit_access { get; set; }
        public bool setting_native_edit_access { get; set; }
        public bool shop_access { get; set; }
        public bool shop_buy_weight_deduction_access { get; set; }
        public bool shop_discount_bill_edit_access { get; set; }
        public bool shop_discount_per_item_edit_access { get; set; }
        public bool shop_kiosk_mode { get; set; }
        public bool shop_open_cash_register_edit_access { get; set; }
        public bool shop_product_delete_access { get; set; }
        public bool shop_product_price_edit_access { get; set; }
        public bool shop_product_qty_edit_access { get; set; }
        public bool stock_access { get; set; }
        public bool summary_clock_schedule_access { get; set; }
        public bool transactions_access { get; set; }
        public bool pause_sell_access { get; set; }
        public bool skip_clock_in_out_system_access { get; set; }
    }
}
