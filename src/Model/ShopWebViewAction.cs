namespace solbeto.Model
{
    /// <summary>
    /// A request to the shop screen to show its web view (all documents).
    /// </summary>
    public class ShopWebViewAction
    {
        public string action { get; set; }
        public string data { get; set; }
    }
}
