namespace solbeto.Constant
{
    /// <summary>
    /// Payment tabs of the sell-on-credit numpad, as indexes of SelectedPaymentType (3 is credit
    /// card, 4 food delivery).
    /// </summary>
    public static class Constants
    {
        public const int PAYMENT_TYPE_CASH = 0;
        public const int PAYMENT_TYPE_BANK = 1;
        public const int PAYMENT_TYPE_ONLINE = 2;
        public const int PAYMENT_TYPE_EDC = 5;
    }
}
