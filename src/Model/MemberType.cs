using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class MemberType : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public string name_en { get; set; }
        public string name_th { get; set; }
    }
}
