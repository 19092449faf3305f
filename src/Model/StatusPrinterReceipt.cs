namespace solbeto.Model
{
    /// <summary>
    /// The receipt print in progress: the print request (with its job logger), and whether
    /// printing is still running.
    /// </summary>
    public class StatusPrinterReceipt
    {
        public bool active { get; set; }
        public PrintReceipt printReceipt { get; set; }
    }
}
