/*
 * Response shapes for QR creation and QR transaction inquiry. Every field is a string except the
 * sof list, so callers must parse amounts and codes.
 */
using System.Collections.Generic;

namespace solbeto.Model
{
    public class QRCodeKbankData
    {
        public string partnerTxnUid { get; set; }
        public string partnerId { get; set; }
        /// <summary>
        /// statusCode, errorCode and errorDesc appear in both classes, so callers can check the
        /// outcome the same way for creation and inquiry.
        /// </summary>
        public string statusCode { get; set; }
        public string errorCode { get; set; }
        public string errorDesc { get; set; }
        public string accountName { get; set; }
        public string qrCode { get; set; }
        public List<string> sof { get; set; }
    }

    public class InquiryQRCodeKbankData
    {
        public string statusCode { get; set; }
        public string errorCode { get; set; }
        public string errorDesc { get; set; }
        public string partnerTxnUid { get; set; }
        public string partnerId { get; set; }
        public string txnStatus { get; set; }
        public string merchantId { get; set; }
        public string terminalId { get; set; }
        public string qrType { get; set; }
        /// <summary>
        /// Amount and currency code arrive as text; convert them before doing any arithmetic.
        /// </summary>
        public string txnAmount { get; set; }
        public string txnNo { get; set; }
        public string txnCurrencyCode { get; set; }
        public string reference1 { get; set; }
        public string reference2 { get; set; }
        public string reference3 { get; set; }
        public string reference4 { get; set; }
    }


    
}
