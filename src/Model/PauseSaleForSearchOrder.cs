using System.Collections.Generic;

namespace solbeto.Model
{
    /// <summary>
    /// A PauseSale plus the products that matched a search, each kept by name only.
    /// </summary>
    public class PauseSaleForSearchOrder : PauseSale
    {
        public List<ProductForSearch> match_orders { get; set; }
    }

    public class ProductForSearch
    {
        public string name { get; set; }
    }
}
