using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class MemberTag : RealmObject
    {
        /// <summary>
        /// Keyed by _id; a tag carries only a name.
        /// </summary>
        [PrimaryKey]
        public string _id { get; set; }
        public string name { get; set; }
    }
}
