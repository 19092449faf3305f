namespace solbeto.Model
{
    /// <summary>
    /// An order line of a SolveNorhow activity, with the topping both as text and as a code.
    /// </summary>
    public class SolveNorhowActivityOrderLines
    {
        public string title { get; set; }
        public double price { get; set; }
        /// <summary>
        /// unit is a double, so it can hold a fractional quantity as well as whole units.
        /// </summary>
        public double unit { get; set; }
        public string uom { get; set; }
        public string note { get; set; }
        public string sku { get; set; }
        public string topping { get; set; }
        public string toppingCode { get; set; }
        public string image { get; set; }
    }
}
