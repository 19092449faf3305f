using System.Collections.Generic;

namespace solbeto.Model
{
    public class DiscountExtra
    {
        public string _id { get; set; }
        public string title { get; set; }
        public string start_date { get; set; }
        public string end_date { get; set; }
        public List<Product> inputProducts { get; set; }
        public string discount_max { get; set; }
        public int qty_max { get; set; }
        public int qty { get; set; }
        public string type { get; set; }
        public double total_price_include_discount { get; set; }
        public string serial_numbers { get; set; }
        public string status { get; set; }
        public string outputDiscounts { get; set; }
        public double limited_balance { get; set; }
        public string days_active { get; set; }
        public string start_time { get; set; }
        public string end_time { get; set; }
    }
}
