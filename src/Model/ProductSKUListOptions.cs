using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class ProductSKUListOptions : RealmObject
    {
        public string name { get; set; }
    }
}
