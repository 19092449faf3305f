namespace solbeto.Model
{
    /// <summary>
    /// The technical printer settings kept as JSON in SolveNorettings.TechnicalPrinterDebounceTimes
    /// (delays in seconds, network printer timeout in milliseconds).
    /// </summary>
    public class PrinterTechnicalConfiguration
    {
        public bool hideReceiptView { get; set; }
        public bool disableDelays { get; set; }
        public double initialDelay { get; set; }
        public double mediumDelay { get; set; }
        public double microDelay { get; set; }
        public double debounce { get; set; }
        public bool optimizedDocument { get; set; }
        public int restQos { get; set; }
        public int webAPI { get; set; }
        public bool restEnableMQTTLog { get; set; }
        public bool enableLogToPOSPOSX { get; set; }
        public double timeoutLoaded { get; set; }
        public double ramUsageAlertGB { get; set; }
        public int networkPrinterTimeoutMs { get; set; }
    }
}
