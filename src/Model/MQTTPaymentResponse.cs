/*
 * Carries a payment transaction id and two queue numbers as plain properties.
 */
namespace solbeto.Model
{
   public class MQTTPaymentResponse
    {
        public string transaction_id { get; set; }
        public int queue_pausesale { get; set; }
        public int queue_receipt { get; set; }
    }
}
