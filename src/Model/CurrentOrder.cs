/*
 * Holds the state of the order in progress: tax, discount, subtotal and totals, rounding, merchant
 * fee, service charge, paid amount, change and status. It also keeps QR-code payment details, the
 * buyer and the ordered items. It stores values only and computes nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Media.Imaging;

namespace solbeto.Model
{
    public class CurrentOrder
    {
        public double tax { get; set; }
        public double tax_percent { get; set; }
        public double total_weight { get; set; }
        public double discount { get; set; }
        public double subtotal { get; set; }
        public double total { get; set; }
        public double grand_total { get; set; }
        public double rounding_amount { get; set; }
        /// <summary>
        /// Rounding and merchant fee are each kept twice, once including and once excluding VAT.
        /// </summary>
        public double rounding_amount_exclude_vat { get; set; }
        public MerchantFeeData merchant_fee { get; set; }
        public double merchant_fee_total { get; set; }
        public double merchant_fee_total_exclude_vat { get; set; }
        public double change { get; set; }
        public double paid { get; set; }
        public string status { get; set; }
        public double service_charge_percent { get; set; }
        public double service_charge_total { get; set; }
        /// <summary>
        /// BitmapImage is a WPF type, so this model relies on WPF imaging.
        /// </summary>
        public BitmapImage promptPayQRCodeImage { get; set; }
        public string qrcodeType { get; set; }
        public string kbankAccountName { get; set; }
        public DateTime qrcodeCreateAt { get; set; }
        public bool isLoadingQRCodeKbank { get; set; }
        public OnlinePayment onlinePayment { get; set; }
        /// <summary>
        /// Starts as an empty OrderedDictionary, so it is not null on a new instance. It keeps
        /// items in insertion order with untyped keys.
        /// </summary>
        public OrderedDictionary order { get; set; } = new OrderedDictionary();
        public BankAccount bankAccount { get; set; }
        public Member buyer { get; set; }
    }
}
