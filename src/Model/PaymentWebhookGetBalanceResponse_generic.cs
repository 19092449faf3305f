using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// Same shape as the creatus balance reply, with the generic row type.
    /// </summary>
    public class PaymentWebhookGetBalanceResponse_generic
    {
        public List<PaymentWebhookGetBalanceData_generic> data { get; set; }
        public bool success { get; set; }
        public string error { get; set; }
    }
}
