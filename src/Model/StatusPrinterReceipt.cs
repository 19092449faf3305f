namespace solbeto.Model
{
    /// <summary>
    /// The receipt being printed from the print queue: active while it prints, its job logger on
    /// printReceipt.
    /// </summary>
    public class StatusPrinterReceipt
    {
        public bool active { get; set; }
        public PrintReceipt printReceipt { get; set; }
    }
}
