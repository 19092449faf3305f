/*
 * Plain view data for one voucher. Reference, code, amount and dates are strings, and the QR code
 * is a WPF BitmapImage.
 */
using System.Windows.Media.Imaging;

namespace solbeto.Model
{
    public class VoucherData
    {
        public string RefNumber { get; set; }
        public string VoucherCode { get; set; }
        public string Amount { get; set; }
        public BitmapImage QRCodeImage { get; set; }
        public string StartDate { get; set; }
        public string ExpireDate { get; set; }
    }
}
