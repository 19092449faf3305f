namespace solbeto.Model
{
    /// <summary>
    /// Names of the staff permission flags that a PIN check asks for, as
    /// Utility.GetStaffWithPinCodePermission and VerifyPinCode match them.
    /// </summary>
    public static class StateStaffPermission
    {
        public const string shop_discount_per_item_edit_access = "shop_discount_per_item_edit_access";
        public const string shop_product_delete_access = "shop_product_delete_access";
        public const string shop_product_price_edit_access = "shop_product_price_edit_access";
    }
}
