using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class RelationPrice : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public string parent_product_id { get; set; }
        /// <summary>
        /// A linked object; parent_product_id is a plain string, not a link.
        /// </summary>
        public RelationPriceProduct product { get; set; }
    }
}
