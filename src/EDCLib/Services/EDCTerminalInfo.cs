namespace solbeto.EDCLib.Services
{
    /// <summary>
    /// EDC terminal found by Wi-Fi discovery
    /// </summary>
    public class EDCTerminalInfo
    {
        /// <summary>
        /// Sender address of the discovery reply; one entry per address.
        /// </summary>
        public string IpAddress { get; set; }
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
    }
}
