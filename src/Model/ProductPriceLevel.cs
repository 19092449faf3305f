using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class ProductPriceLevel : RealmObject
    {
        public double price { get; set; }
    }
}
