/*
 * Pairs a receipt invoice with a free-text note.
 */
using System.Windows;
using System.Windows.Controls;

namespace solbeto.Model
{
    public class SellOnCreditReceiptItem
    {
        public ReceiptInvoice Receipt { get; set; }
        public string Note { get; set; }
    }
}
