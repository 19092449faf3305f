/*
 * Parses a '#'-delimited address record into separate trimmed fields, then rebuilds a single-line
 * address from the fields that are not empty.
 */
using System;

namespace solbeto.IDKub.NET.Models
{
    public class AddressInfo
    {
        public string HouseNo { get; set; }
        public string VillageNo { get; set; }
        public string Lane { get; set; }
        public string Road { get; set; }
        public string SubDistrict { get; set; }
        public string District { get; set; }
        public string Province { get; set; }

        public AddressInfo(string addressInfo)
        {
            // Needs at least eight segments. Indexes 0 to 3 and 5 to 7 are read and segment 4 is
            // skipped, so a shorter string throws IndexOutOfRangeException and a null one throws
            // NullReferenceException.
            string[] ss = addressInfo.Split('#');
            HouseNo = ss[0].Trim();
            VillageNo = ss[1].Trim();
            Lane = ss[2].Trim();
            Road = ss[3].Trim();
            SubDistrict = ss[5].Trim();
            District = ss[6].Trim();
            Province = ss[7].Trim();
        }

        public override string ToString()
        {
            // HouseNo always starts the result, even when empty. Each later field is added after a
            // space, and Lane and Road get their fixed Thai prefixes: HouseNo 12, Road R and
            // District D with the rest empty gives "12 ถ.R D".
            string address = HouseNo;

            if (!string.IsNullOrEmpty(VillageNo))
            {
                address += string.Format(" " + VillageNo);
            }

            if (!string.IsNullOrEmpty(Lane))
            {
                address += string.Format(" ซ." + Lane);
            }

            if (!string.IsNullOrEmpty(Road))
            {
                address += string.Format(" ถ." + Road);
            }

            if (!string.IsNullOrEmpty(SubDistrict))
            {
                address += string.Format(" " + SubDistrict);
            }

            if (!string.IsNullOrEmpty(District))
            {
                address += string.Format(" " + District);
            }

            if (!string.IsNullOrEmpty(Province))
            {
                address += string.Format(" " + Province);
            }

            return address;
        }
    }
}
