namespace solbeto.Model
{
    /// <summary>
    /// A topping of a held bill's order line as the MQTT payloads carry it.
    /// </summary>
    public class ProductToppingLite
    {
        public string _id { get; set; }
        public double stock { get; set; }
    }
}
