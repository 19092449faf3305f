/*
 * Stores one member record in a Realm database: identity, contact and tax details, a home address
 * and a company address made of linked location objects, credit settings, and a point balance with
 * its history.
 */
using Realms;
using System.Collections.Generic;

namespace solbeto.Model
{
    public class MemberLatest : RealmObject
    {
        /// <summary>
        /// Realm requires this key to be unique among stored MemberLatest objects.
        /// </summary>
        [PrimaryKey]
        public string _id { get; set; }
        public MemberType type { get; set; }
        public string code { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string sex { get; set; }
        public string email { get; set; }
        public string line_id { get; set; }
        public string phonenumber { get; set; }
        public string storename { get; set; }
        public string id_card { get; set; }
        public string taxid { get; set; }
        public string branch { get; set; }
        public string address { get; set; }
        public Country country { get; set; }
        public ProvinceLatest province { get; set; }
        public string province_other { get; set; }
        public DistrictLatest district { get; set; }
        public SubDistrict sub_district { get; set; }
        public string zipcode { get; set; }
        public string shop { get; set; }
        public string price_level { get; set; }
        public bool address_status { get; set; }
        public bool status { get; set; }
        public bool member_credit_status { get; set; }
        public int member_credit { get; set; }
        public string company_phonenumber { get; set; }
        public string company_address { get; set; }
        public Country company_country { get; set; }
        public ProvinceLatest company_province { get; set; }
        public string company_province_other { get; set; }
        public string company_zipcode { get; set; }
        public string company_email { get; set; }
        /// <summary>
        /// Refers to District, while the home address uses DistrictLatest, so the two districts
        /// link to different object types.
        /// </summary>
        public District company_district { get; set; }
        public double point_value { get; set; }
        /// <summary>
        /// Has no setter, so history entries are added to this list rather than by assigning a new
        /// list.
        /// </summary>
        public IList<MemberPointHistory> point_history { get; }
        public bool is_natural_person_default { get; set; }




        public override string ToString()
        {
            // Every instance renders as an empty string, so logging or interpolation shows no
            // member data.
            return "";
        }
    }
}
