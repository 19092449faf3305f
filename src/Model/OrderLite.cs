namespace solbeto.Model
{
    public class OrderLite
    {
        public string topping_in_order { get; set; }
        public double stock { get; set; }
        public string name { get; set; }
    }
}
