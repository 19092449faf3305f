namespace solbeto.Model
{
    /// <summary>
    /// The technical printing settings stored as JSON in SolveNorettings.TechnicalPrinterDebounceTimes.
    /// Each member starts at the value of the default JSON, so a stored text written before a key
    /// existed still gives that key's default.
    /// </summary>
    public class PrinterTechnicalConfiguration
    {
        public bool hideReceiptView { get; set; } = true;
        public bool disableDelays { get; set; } = false;
        public double initialDelay { get; set; } = 1.0;
        public double microDelay { get; set; } = 0.3;
        public double debounce { get; set; } = 1.0;
        public int restQos { get; set; } = 3;
        public int webAPI { get; set; } = 0;
        public bool restEnableMQTTLog { get; set; } = false;
        public bool enableLogToPOSPOSX { get; set; } = false;
        public int networkPrinterTimeoutMs { get; set; } = 5000;
    }
}
