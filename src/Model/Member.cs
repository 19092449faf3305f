/*
 * Defines a member record that is stored in Realm. It holds personal and company contact data,
 * address lookups, credit settings and point balances. The parameterless constructor leaves every
 * field at its initializer or default value. The bool constructor fills in one fixed default
 * member with preset ids, codes and a general member type. CreateDeepCopy returns a
 * member-by-member clone of the object.
 */
using Newtonsoft.Json;
using solbeto.Interface;
using Realms;
using System.Collections.Generic;

namespace solbeto.Model
{
    public class Member : RealmObject, IPrototype<Member>
    {
        /// <summary>
        /// _id is the Realm primary key, so two saved members cannot share the same value.
        /// </summary>
        [PrimaryKey]
        public string _id { get; set; }

        public MemberType type { get; set; }
        /// <summary>
        /// tags and point_history have no setter, and the only one assigned by the code here is
        /// tags, in the bool constructor.
        /// </summary>
        public IList<MemberTag> tags { get; }

        public string code { get; set; } = "";
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string sex { get; set; }
        public string email { get; set; }
        public string line_id { get; set; }
        public string phonenumber { get; set; } = "";

        public string storename { get; set; }
        public string id_card { get; set; } = "";
        public string taxid { get; set; }
        public string branch { get; set; }

        public string address { get; set; }
        public Country country { get; set; }
        public Province province { get; set; }
        public string province_other { get; set; }
        public District district { get; set; }
        public SubDistrict sub_district { get; set; }
        public string zipcode { get; set; }

        public string shop { get; set; }

        public string price_level { get; set; }
        public bool address_status { get; set; }
        public bool status { get; set; }
        public bool member_credit_status { get; set; }
        public int member_credit { get; set; }
        public double payment_limit { get; set; }
        public string company_phonenumber { get; set; }
        public string company_address { get; set; }
        public Country company_country { get; set; }
        public Province company_province { get; set; }
        public string company_province_other { get; set; }
        public District company_district { get; set; }
        public SubDistrict company_sub_district { get; set; }
        public string company_zipcode { get; set; }
        public string company_email { get; set; }

        public double point_value { get; set; }
        public IList<MemberPointHistory> point_history { get; }
        public double pending_point { get; set; }
        public string key_card_id { get; set; } = "";
        public bool favorite { get; set; }
        public string date_of_birth { get; set; }
        public bool is_natural_person_default { get; set; }


        /// <summary>
        /// Only the property initializers run here, so code, phonenumber, id_card and key_card_id
        /// start as empty strings and everything else keeps its type default.
        /// </summary>
        public Member()
        {

        }

        /// <summary>
        /// The init argument is never read. Every call builds the same preset member with the same
        /// _id, so saving two of them targets one primary key.
        /// </summary>
        public Member(bool init)
        {
            _id = "60c0775935ca65290bb9d523";
            phonenumber = "-";
            tags = new List<MemberTag>();
            province_other = "";
            storename = "";
            id_card = "";
            taxid = "";
            branch = "00000";
            status = false;
            member_credit_status = true;
            member_credit = 1;
            company_email = "";
            company_phonenumber = "00000000";
            company_province_other = "";
            company_zipcode = "";
            price_level = "0";
            point_value = 0;
            address_status = false;
            favorite = false;
            type = new MemberType
            {
                _id = "5afbbbf45d7e6f62d0b1168a",
                name_th = "ทั่วไป",
                name_en = "general"
            };
            firstname = "ลูกค้า";
            lastname = "ทั่วไป";
            sex = "no_gender";
            email = null;
            line_id = null;
            key_card_id = "M999999";
            code = "M999999";

            pending_point = 0;

        }

        /// <summary>
        /// Returns an empty string, whatever the field values are.
        /// </summary>
        public override string ToString()
        {
            return "";
        }

        /// <summary>
        /// MemberwiseClone copies field values only, so reference members such as type, country,
        /// province and tags are shared with the original rather than duplicated.
        /// </summary>
        public Member CreateDeepCopy()
        {
            return (Member)this.MemberwiseClone();
        }
    }
}
