using System;
using System.Collections.Generic;
using solbeto.Model;
using Xunit;

namespace OBLAREX.Tests
{
    public class RecentPaymentTests
    {
        [Fact]
        public void ExpireRecentPaymentIfNeeded_ClearsOnlyAfterTheWindow()
        {
            // A payment just made is inside the window, so nothing is cleared.
            var row = new TaxInvoiceUsingTransactionHistory { RecentPaymentAmount = 250.5, RecentPaymentAt = DateTime.Now };
            row.ExpireRecentPaymentIfNeeded();
            Assert.Equal(250.5, row.RecentPaymentAmount);
            Assert.NotNull(row.RecentPaymentAt);

            var changed = new List<string>();
            row.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // One second past the window keeps the test off the exact boundary.
            row.RecentPaymentAt = DateTime.Now - TaxInvoiceUsingTransactionHistory.RecentPaymentWindow - TimeSpan.FromSeconds(1);
            row.ExpireRecentPaymentIfNeeded();
            Assert.Equal(0, row.RecentPaymentAmount);
            Assert.Null(row.RecentPaymentAt);
            // Clearing must raise PropertyChanged so a bound row refreshes.
            Assert.Contains("RecentPaymentAmount", changed);
        }
    }
}
