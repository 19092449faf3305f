namespace solbeto.Model
{
    public class CashInventoryEnvelope_tigerstandalone
    {
        public BeamQrData data { get; set; }
        public int success { get; set; }
        public string message { get; set; }
    }
}
