using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class EcommerceUser : RealmObject
    {
        public string address { get; set; }
        /// <summary>
        /// country, district, province and sub_district are Realm links to other objects and may be
        /// null; the rest are plain strings.
        /// </summary>
        public Country country { get; set; }
        public District district { get; set; }
        public string email { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string phonenumber { get; set; }
        public Province province { get; set; }
        public string province_other { get; set; }
        public string sex { get; set; }
        public SubDistrict sub_district { get; set; }
        public string zipcode { get; set; }
    }
}
