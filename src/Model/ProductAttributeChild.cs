using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class ProductAttributeChild : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public int level { get; set; }
        public double total { get; set; }
    }
}
