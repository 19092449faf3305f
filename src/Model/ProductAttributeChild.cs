using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class ProductAttributeChild : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public int level { get; set; }
        // The option's name, as the SKU's own options (ProductSKUListOptions) carry it for the same _id.
        public string name { get; set; }
        public double total { get; set; }
    }
}
