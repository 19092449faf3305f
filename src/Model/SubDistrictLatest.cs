using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class SubDistrictLatest : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public string ZIP_CODE { get; set; }
    }
}
