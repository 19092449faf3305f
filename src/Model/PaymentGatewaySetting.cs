namespace solbeto.Model
{
    public class PaymentGatewaySetting
    {
        public string beam_mid { get; set; }
    }
}
