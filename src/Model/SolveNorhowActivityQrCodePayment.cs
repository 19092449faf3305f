namespace solbeto.Model
{
    /// <summary>
    /// A QR payment activity. The QR comes both as its value string and as an image URL.
    /// </summary>
    public class SolveNorhowActivityQrCodePayment : ISolveNorhowActivity
    {
        public int version { get; set; }
        public bool interactive { get; set; }
        public string activity { get; set; }
        public string title { get; set; }
        public double price { get; set; }
        public string qrcode_value_string { get; set; }
        public string qrcode_value_image_url { get; set; }
    }
}
