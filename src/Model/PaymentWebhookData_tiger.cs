using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// Uses order_id and total where the other data types use reqID and amount. Payments come as a
    /// list.
    /// </summary>
    public class PaymentWebhookData_tiger
    {
        public long id { get; set; }
        public string order_id { get; set; }
        public double total { get; set; }
        public string status { get; set; }
        public List<PaymentDetail> orders_payment_details { get; set; }
    }
}
