/*
 * Bundles a transaction with its delivery invoice, tax invoice and delivery-note receipts as one
 * sell-on-credit payload.
 */
using System.Collections.Generic;

namespace solbeto.Model
{
    public class SellOnCreditData
    {

        public TransactionData transaction { get; set; }
        public DeliveryInvoice delivery_invoice { get; set; }
        public TaxInvoice tax_invoice { get; set; }
        public List<ReceiptDeliveryNote> receipts { get; set; }
        public SellOnCreditData() { }
        
    }
}
