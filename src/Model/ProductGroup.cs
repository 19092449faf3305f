using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// The same fields as PauseSaleGroup minus tableNoList, but a separate Realm type.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ProductGroup : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public string color { get; set; }
        public string name { get; set; }
    }
}
