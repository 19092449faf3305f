using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class SubDistrict : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        /// <summary>
        /// ZIP_CODE is a string, so leading zeros survive.
        /// </summary>
        public string ZIP_CODE { get; set; }
        public string SUB_DISTRICT_NAME_TH { get; set; }
    }
}
