namespace solbeto.Model
{
    public class ShoppingCartError
    {
        public string product { get; set; }
        public string message { get; set; }
    }
}
