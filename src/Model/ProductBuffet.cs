using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// A buffet product kept only by key and code.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ProductBuffet : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public string code { get; set; }
    }
}
