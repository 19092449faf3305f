namespace solbeto.Model
{
    /// <summary>
    /// The payment-gateway notice for a QR payment, received on the shop's payment-gateway topic.
    /// </summary>
    public class MQTTPaymentGateway
    {
        public string partnerTxnUid { get; set; }
    }
}
