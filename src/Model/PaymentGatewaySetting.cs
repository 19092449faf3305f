namespace solbeto.Model
{
    /// <summary>
    /// The gateway's mid and token, each held as a plain string.
    /// </summary>
    public class PaymentGatewaySetting
    {
        public string beam_mid { get; set; }
        public string beam_token { get; set; }
    }
}
