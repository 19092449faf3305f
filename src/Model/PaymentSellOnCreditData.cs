/*
 * Groups a delivery invoice with its receipt invoices as one payment-on-credit payload.
 */
using System.Collections.Generic;

namespace solbeto.Model
{
    public class PaymentSellOnCreditData 
    {

        public DeliveryInvoice delivery_invoice { get; set; }
        public List<ReceiptInvoice> receipts { get; set; }
        public PaymentSellOnCreditData() { }
    }
}
