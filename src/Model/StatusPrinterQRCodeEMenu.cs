namespace solbeto.Model
{
    /// <summary>
    /// The e-menu QR print in progress: the QR being printed, and whether printing is still running
    /// (the next one waits while active).
    /// </summary>
    public class StatusPrinterQRCodeEMenu
    {
        public bool active { get; set; }
        public QRCodeEMenu qrCodeEMenu { get; set; }
    }
}
