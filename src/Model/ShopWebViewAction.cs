<<<<<<< REVIEW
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
=======
namespace solbeto.Model
{
    /// <summary>
    /// A request from the sale-success screen to the shop web view (ShopWebViewSentEvent); the shop
    /// screen answers by opening its documents page.
    /// </summary>
    public class ShopWebViewAction
    {
        public string action { get; set; }
        public string data { get; set; }
    }
}
>>>>>>> REVIEW
