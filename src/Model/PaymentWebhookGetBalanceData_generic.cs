namespace solbeto.Model
{
    /// <summary>
    /// Like the creatus balance row, but the count is qty, and it has no stackerMin or refillPoint.
    /// </summary>
    public class PaymentWebhookGetBalanceData_generic
    {
        public string denom { get; set; }
        public double value { get; set; }
        public int type { get; set; }
        public double qty { get; set; }
        public double inStacker { get; set; }
    }
}
