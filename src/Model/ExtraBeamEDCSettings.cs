namespace solbeto.Model
{
    public class ExtraBeamEDCSettings
    {
        /// <summary>
        /// isEnabled turns the device on; each support flag enables one payment kind.
        /// </summary>
        public bool isEnabled { get; set; }
        public string model { get; set; }
        public bool supportCreditDebit { get; set; }
        public bool supportThaiQRPromptPay { get; set; }
        public bool supportWeChatPay { get; set; }
        public bool supportTrueMoney { get; set; }
        public bool supportLinePay { get; set; }
        public bool supportShopeePay { get; set; }
        public bool supportAlipay { get; set; }
        /// <summary>
        /// isTestPass records whether a connection test passed.
        /// </summary>
        public bool isTestPass { get; set; }
        public string boltConnectionId { get; set; }
        public string merchantId { get; set; }
        public string apiKey { get; set; }
        public string baseUrl { get; set; }
        public string lastReferenceId { get; set; }
    }
}
