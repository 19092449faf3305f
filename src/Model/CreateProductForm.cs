namespace solbeto.Model
{
    public class CreateProductForm
    {
        public string name { get; set; }
        public double price { get; set; }
        public double special_price { get; set; }
        public string category { get; set; }
        public string unit { get; set; }
        public int discount_type { get; set; }
        /// <summary>
        /// An int, unlike the other prices, so it holds no fractional part.
        /// </summary>
        public int cost_discount_price { get; set; }
        /// <summary>
        /// lastupdate is kept as a string, not a date.
        /// </summary>
        public string lastupdate { get; set; }
        public int min_stock { get; set; }
        public double cost { get; set; }
        public double stock { get; set; }
        public string code { get; set; }
    }
}
