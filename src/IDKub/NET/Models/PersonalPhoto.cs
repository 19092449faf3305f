/*
 * Extends Personal with photo fields. It is built by copying the listed card values from an
 * existing Personal, so a photo can be attached afterwards.
 */
using System.Windows.Media.Imaging;

namespace solbeto.IDKub.NET.Models
{
    public class PersonalPhoto : Personal
    {
        public string Photo { get; set; }
        public BitmapImage PhotoBitmapImage { get; set; }

        /// <summary>
        /// Photo and PhotoBitmapImage are not set here and stay null until the caller assigns them.
        /// A null personal throws NullReferenceException at the first copy.
        /// </summary>
        public PersonalPhoto(Personal personal)
        {
            CitizenID = personal.CitizenID;

            ThaiPersonalInfo = personal.ThaiPersonalInfo;
            EnglishPersonalInfo = personal.EnglishPersonalInfo;

            DateOfBirth = personal.DateOfBirth;
            DateOfBirthOptional = personal.DateOfBirthOptional;

            Sex = personal.Sex;
            AddressInfo = personal.AddressInfo;

            IssueDate = personal.IssueDate;
            IssueDateOptional = personal.IssueDateOptional;
            ExpireDate = personal.ExpireDate;
            ExpireDateOptional = personal.ExpireDateOptional;
            Issuer = personal.Issuer;

        }

    }
}
