namespace solbeto.Helper.HomeView
{
    public static class Enum
    {
        /// <summary>
        /// Payment tab numbers of the sale numpad, compared with its int SelectedPaymentType
        /// (NumpadForSaleViewModel.OnCanExecute: 6 is the EDC tab).
        /// </summary>
        public static class EnumPaymentType
        {
            public const int EDC = 6;
        }
    }
}
