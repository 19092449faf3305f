using System.Collections.Generic;

namespace solbeto.Model
{
    public class PaymentWebhookGetBalanceResponse_creatus
    {
        /// <summary>
        /// One entry per denomination. Check success first, since data may be null.
        /// </summary>
        public List<PaymentWebhookGetBalanceData_creatus> data { get; set; }
        public bool success { get; set; }
        public string error { get; set; }
    }
}
