using System.Collections.Generic;
using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// One SKU of a product. product_id and ref_product_id are plain strings, not Realm links, so
    /// nothing keeps them in step with Product.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ProductSKUList : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public string barcode_code { get; set; }
        public double cost { get; set; }
        public double cost_discount_price { get; set; }
        public bool discount_status { get; set; }
        public int discount_type { get; set; }
        public bool has_resource { get; set; }
        /// <summary>
        /// A get-only Realm list whose options match ProductAttributeChild entries by _id.
        /// </summary>
        public IList<ProductSKUListOptions> options { get; } = new List<ProductSKUListOptions>();
        public double price { get; set; }
        public string product_id { get; set; }
        public string ref_product_id { get; set; }
        public string search_key { get; set; }
        public string sku { get; set; }
        public double stock { get; set; }
        public double stock_balance { get; set; }
        public bool visible { get; set; }
    }
}
