using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class PromotionType : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        /// <summary>
        /// Only an English name is stored alongside the id.
        /// </summary>
        public string name_en { get; set; }
    }
}
