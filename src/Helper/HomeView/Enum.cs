namespace solbeto.Helper.HomeView
{
    /// <summary>
    /// Payment tab numbers of the sale numpad (NumpadForSaleViewModel.SelectedPaymentType).
    /// </summary>
    public static class Enum
    {
        public static class EnumPaymentType
        {
            public const int EDC = 6;
        }
    }
}
