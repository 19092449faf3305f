namespace solbeto.Model.Enum
{
    /// <summary>
    /// Shop/receipt vat_layout values: 2 shows the subtotal before VAT plus the VAT (the layout the
    /// sale and pause-sale totals test as vat_layout == 2).
    /// </summary>
    public enum VatLayout
    {
        Exclusive = 2
    }

    /// <summary>
    /// vat_layout values by number, as the reprint path names them.
    /// </summary>
    public enum VatLayoutEnum
    {
        VATLAYOUT_4 = 4
    }
}
