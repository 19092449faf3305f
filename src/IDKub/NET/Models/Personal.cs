using System;

namespace solbeto.IDKub.NET.Models
{
    /// <summary>
    /// The fields read from a Thai national ID card.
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
