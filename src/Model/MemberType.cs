using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class MemberType : RealmObject
    {
        /// <summary>The member type a segment paid in cash (not on credit) carries.</summary>
        public const int Cash = 1;

        [PrimaryKey]
        public string _id { get; set; }
        public string name_en { get; set; }
        public string name_th { get; set; }
    }
}
