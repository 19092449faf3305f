namespace solbeto.Model
{
    /// <summary>
    /// How a scale label carries its value, by SolveNorettings.ScanBarcodeType: PRICE is the
    /// code-plus-price label (1), whose value is a price rather than a weight.
    /// </summary>
    public enum DigitalWeightType
    {
        PRICE = (int)Enum.ScanBarcodeType.ProductCodeAndPrice
    }
}
