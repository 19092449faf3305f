/*
 * Splits a '#'-delimited name record into prefix, first, middle and last name, and formats a short
 * display name.
 */
using System;

namespace solbeto.IDKub.NET.Models
{
    public class PersonalInfo
    {
        public string Prefix { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }

        public PersonalInfo(string personalInfo)
        {
            // Needs at least four segments, and any extra ones are ignored.
            string[] ss = personalInfo.Split('#');
            Prefix = ss[0].Trim();
            FirstName = ss[1].Trim();
            MiddleName = ss[2].Trim();
            LastName = ss[3].Trim();
        }

        public override string ToString()
        {
            // Prefix is joined to FirstName with no space and MiddleName is left out, so Prefix
            // Mr., FirstName A and LastName B give "Mr.A B".
            return string.Format(Prefix + FirstName + " " + LastName);
        }
    }
}
