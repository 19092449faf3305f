using System;

namespace solbeto.IDKub.NET.Models
{
    /// <summary>
    /// What the Thai national ID card holds about its owner. The *Optional fields keep the raw
    /// text of a date the card gives only in part (e.g. year only); they stay null when the date
    /// is complete.
    /// </summary>
    public class Personal
    {
        public string CitizenID { get; set; }

        public PersonalInfo ThaiPersonalInfo { get; set; }
        public PersonalInfo EnglishPersonalInfo { get; set; }

        public DateTime DateOfBirth { get; set; }
        public string DateOfBirthOptional { get; set; }

        public string Sex { get; set; }
        public AddressInfo AddressInfo { get; set; }

        public string IssueCode { get; set; }
        public DateTime IssueDate { get; set; }
        public string IssueDateOptional { get; set; }
        public DateTime ExpireDate { get; set; }
        public string ExpireDateOptional { get; set; }
        public string Issuer { get; set; }
    }
}
