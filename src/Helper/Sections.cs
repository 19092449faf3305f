/*
 * Holds the view section names as string constants, each equal to its own name; being const, the
 * values are compiled into every caller, so a rename needs callers rebuilt.
 */
namespace solbeto.Helper
{
    public static class Sections
    {
        public const string HeaderView = "HeaderView";
        public const string StaffProfileView = "StaffProfileView";
        public const string PaymentView = "PaymentView";
        public const string ProductView = "ProductView";
        public const string ProductItemView = "ProductItemView";
        public const string OrderView = "OrderView";
        public const string OrderItemView = "OrderItemView";
        public const string LeftView = "LeftView";
        public const string FooterView = "FooterView";
    }
}
