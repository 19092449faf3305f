namespace solbeto.Model
{
    public class PauseBuy
    {
        public string id { get; set; }
        public BeamQrData data { get; set; }
    }
}
