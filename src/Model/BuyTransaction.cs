namespace solbeto.Model
{
    /// <summary>
    /// A shop-buy transaction that the web view submits: the amount to pay out and its code.
    /// </summary>
    public class BuyTransaction
    {
        public double buy_grand_total { get; set; }
        public string buy_code { get; set; }
    }
}
