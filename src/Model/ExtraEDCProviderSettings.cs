namespace solbeto.Model
{
    public class ExtraEDCProviderSettings
    {
        public bool isEnabled { get; set; }
        public string model { get; set; }
        /// <summary>
        /// comPort and baudRate set the serial link to the terminal.
        /// </summary>
        public string comPort { get; set; }
        public int baudRate { get; set; }
        /// <summary>
        /// A string, unlike baudRate, so it must be parsed before use.
        /// </summary>
        public string timeoutRequest { get; set; }
        public bool isTestPass { get; set; }
        public bool supportCreditDebit { get; set; }
        public bool supportQRCredit { get; set; }
        public bool supportThaiQRPromptPay { get; set; }
        public bool supportAlipay { get; set; }
    }
}
