/*
 * A country stored in Realm with Thai and English names and an abbreviation.
 */
namespace solbeto.Model
{
    public class Country: Realms.RealmObject 
    {
        [Realms.PrimaryKey]
        [PropertyChanged.DoNotNotify]
        public string _id { get; set; }

        [PropertyChanged.DoNotNotify]
        public string COUNTRY_NAME_TH { get; set; }

        [PropertyChanged.DoNotNotify]
        public string COUNTRY_NAME_EN { get; set; }

        [PropertyChanged.DoNotNotify]
        public string ABBREVIATION { get; set; }

        /// <summary>
        /// A new Country starts with fixed Thailand values in every field until they are
        /// overwritten.
        /// </summary>
        public Country()
        {
            _id = "5a8e9be55e843e9239e91b76";
            COUNTRY_NAME_TH = "ไทย";
            COUNTRY_NAME_EN = "Thailand";
            ABBREVIATION = "th";
        }
    }

   
}
