using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class RelationPriceProduct : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public double cost { get; set; }
        public double price { get; set; }
        /// <summary>
        /// Ratio is stored with cost and price; nothing here derives one from another.
        /// </summary>
        public double ratio { get; set; }
    }
}
