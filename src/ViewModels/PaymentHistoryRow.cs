/*
 * Holds one row of a payment history list: plain display fields plus IsRecent, which is true while
 * PaidAt lies within TaxInvoiceUsingTransactionHistory.RecentPaymentWindow of the current time.
 * IsRecent depends on the clock and changes without any setter, so RefreshRecent must be called to
 * raise its change notification.
 */
using solbeto.Helper;
using solbeto.Model;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using solbeto.Events;
using solbeto.Extensions;

namespace solbeto.ViewModels
{
    public class PaymentHistoryRow : BindableBase
    {
        public DateTime? PaidAt { get; set; }

        /// <summary>
        /// A null PaidAt gives false; a PaidAt in the future gives a negative difference, which is
        /// below the window, so it gives true.
        /// </summary>
        public bool IsRecent
        {
            get
            {
                return PaidAt.HasValue
                    && DateTime.Now - PaidAt.Value < Model.TaxInvoiceUsingTransactionHistory.RecentPaymentWindow;
            }
        }

        public void RefreshRecent()
        {
            RaisePropertyChanged(nameof(IsRecent));
        }

        /// <summary>
        /// These auto-properties raise no change notification, so a value set after the row is
        /// bound does not reach the view.
        /// </summary>
        public int No { get; set; }
        public string ReceiptCode { get; set; }
        public string PaidDateText { get; set; }
        public double Amount { get; set; }
        public string Channel { get; set; }
        public string Cashier { get; set; }
        public string Note { get; set; }
        public Model.ReceiptHistoryItem Receipt { get; set; }
    }
}
