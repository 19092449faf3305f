namespace solbeto.Model
{
    /// <summary>
    /// One payment channel tab: its display name, its int value and a description.
    /// </summary>
    public class PaymentChannelTabValue
    {
        public string name { get; set; }
        public int value { get; set; }
        public string description { get; set; }
    }
}
