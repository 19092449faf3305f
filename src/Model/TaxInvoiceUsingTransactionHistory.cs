using Newtonsoft.Json;
using Prism.Mvvm;
using System;

namespace solbeto.Model
{
    public class TaxInvoiceUsingTransactionHistory : BindableBase
    {
        public string code { get; set; }
        public TransactionHistory transaction { get; set; }
        public Member member_detail { get; set; }
        public bool paid { get; set; }
        public string _id { get; set; }
        public int create_from { get; set; }
        public string note { get; set; }
        public string status { get; set; }
        public string create { get; set; }

        // The code gives no window length; five minutes is a plain choice.
        public static readonly TimeSpan RecentPaymentWindow = TimeSpan.FromMinutes(5);

        private double _recentPaymentAmount;
        private DateTime? _recentPaymentAt;

        /// <summary>
        /// Set by the list when the row's installment balance rose since the previous load; not
        /// sent by the server.
        /// </summary>
        [JsonIgnore]
        public double RecentPaymentAmount
        {
            get { return _recentPaymentAmount; }
            set { SetProperty(ref _recentPaymentAmount, value); }
        }

        [JsonIgnore]
        public DateTime? RecentPaymentAt
        {
            get { return _recentPaymentAt; }
            set { SetProperty(ref _recentPaymentAt, value); }
        }

        /// <summary>
        /// Clears the recent-payment marker once RecentPaymentWindow has passed since RecentPaymentAt.
        /// </summary>
        public void ExpireRecentPaymentIfNeeded()
        {
            if (RecentPaymentAt.HasValue && DateTime.Now - RecentPaymentAt.Value >= RecentPaymentWindow)
            {
                RecentPaymentAt = null;
                RecentPaymentAmount = 0;
            }
        }
    }
}
