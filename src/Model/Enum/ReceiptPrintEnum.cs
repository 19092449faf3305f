namespace solbeto.Model.Enum
{
    /// <summary>
    /// A printer's PrinterType as the full-receipt print reads it: 0 and 3 print a captured image
    /// as ESC/POS, 1 and 2 print through the print dialog.
    /// </summary>
    public enum PrintTypeEnum
    {
        Thermal = 0, Tearoff = 1, KickSlip = 2, Normal = 3,
        // The QR e-menu print sends Thermal and Sticker to the thermal path, which the other paths take for types 0 and 3.
        Sticker = 3
    }

    /// <summary>
    /// PrintWidth 0 is the 58 mm paper.
    /// </summary>
    public enum PrintSizeEnum
    {
        Size58mm = 0
    }

    /// <summary>
    /// The image mode RawPrinterHelper sends: 0 for thermal printers, 1 for the others.
    /// </summary>
    public enum PrintModeEnum
    {
        ESCPosThermal = 0, ESCPosAllDevice = 1
    }

    public enum PrinterInterfaceEnum
    {
        USB = 0, NETWORK = 1
    }

    /// <summary>
    /// The least paper fed below a receipt before the cut.
    /// </summary>
    public enum WhiteSpaceFooterReceiptEnum
    {
        LimitWhiteSpaceFooterReceiptBottom = 200
    }

    /// <summary>
    /// Receipts from version code 2 on are computed the current way.
    /// </summary>
    public enum ReceiptCalculateVersionCode
    {
        VervionCode2 = 2
    }

    /// <summary>
    /// vat_layout 2 shows VAT outside the prices.
    /// </summary>
    public enum PrintSummaryVatLayout
    {
        ShowVatExternal = 2
    }
}
