namespace solbeto.Model
{
    public class InventoryEnvelope_cauley
    {
        public BeamQrData data { get; set; }
        public bool success { get; set; }
        public ErrorInfo_cauley error { get; set; }
    }
}
