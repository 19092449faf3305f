using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class ProvinceLatest : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
    }
}
