using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// Has no primary key, so Realm does not prevent duplicate level_id entries.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ProductPriceLevel : RealmObject
    {
        public double price { get; set; }
        public string level_id { get; set; }
        public int level_value { get; set; }
    }
}
