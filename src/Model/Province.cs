using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class Province : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        /// <summary>
        /// Property names are the Realm schema names; renaming them changes the schema.
        /// </summary>
        public string PROVINCE_NAME_EN { get; set; }
        public string PROVINCE_NAME_TH { get; set; }
    }
}
