/*
 * Holds the state of one PromptPay QR payment: the QR bitmap and amount shown on screen,
 * transaction and QR identifiers, the QR creation time, a loading flag, and the linked online
 * payment and bank account.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace solbeto.Model
{
    public class PromptPayData {
        public BitmapImage promptPayBitmap { get; set; }  // โชว์ QR
        public double promptPayAmt { get; set; }  // โชว์ QR 
        public string partnerTxnUid { get; set; }
        public string qrcodeType { get; set; }
        public DateTime qrcodeCreateAt { get; set; }
        public string kbankAccountName { get; set; }
        public bool isLoadingQRCodeKbank { get; set; }
        public OnlinePayment onlinePayment { get; set; }
        public BankAccount bankAccount { get; set; }
        public PromptPayData() { }

    }


}
