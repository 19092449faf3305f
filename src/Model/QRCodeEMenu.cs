using System.Windows.Media.Imaging;
using System;

namespace solbeto.Model
{
    public class QRCodeEMenu
    {
        public string title { get; set; }
        public int tableNo { get; set; }
        /// <summary>
        /// WPF image; not a Realm object, so it can hold a BitmapImage.
        /// </summary>
        public BitmapImage QRCodeImage { get; set; }
        public string url { get; set; }
        public bool isShowLogoFull { get; set; }
        public bool isShowDateTime { get; set; }
    }
}
