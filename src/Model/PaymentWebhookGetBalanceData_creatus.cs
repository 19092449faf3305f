namespace solbeto.Model
{
    /// <summary>
    /// One denomination of the cash box: the count it holds (inventoryQty), the part of it in the
    /// stacker that can be paid out as change, and the box's minimum and refill levels.
    /// </summary>
    public class PaymentWebhookGetBalanceData_creatus
    {
        public string denom { get; set; }
        public double value { get; set; }
        public int type { get; set; }
        public double inventoryQty { get; set; }
        public double inStacker { get; set; }
        public double stackerMin { get; set; }
        public double refillPoint { get; set; }
    }
}
