/*
 * A district stored in Realm with Thai and English names, linked to a province through
 * PROVINCE_ID.
 */
namespace solbeto.Model
{
    public class District : Realms.RealmObject 
    {
        [Realms.PrimaryKey]
        [PropertyChanged.DoNotNotify]
        public string _id { get; set; }

        [PropertyChanged.DoNotNotify]
        public string DISTRICT_NAME_TH { get; set; }

        [PropertyChanged.DoNotNotify]
        public string DISTRICT_NAME_EN { get; set; }

        [PropertyChanged.DoNotNotify]
        public string PROVINCE_ID { get; set; }

        /// <summary>
        /// Sets _id to "0" and both names to empty strings, and leaves PROVINCE_ID null.
        /// </summary>
        public District()
        {
            _id = "0";
            DISTRICT_NAME_TH = "";
            DISTRICT_NAME_EN = "";
        }
    }
}
