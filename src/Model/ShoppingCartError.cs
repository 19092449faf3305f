namespace solbeto.Model
{
    public class ShoppingCartError
    {
        /// <summary>
        /// The product the message refers to; either may be null.
        /// </summary>
        public Product product { get; set; }
        public string message { get; set; }
    }
}
