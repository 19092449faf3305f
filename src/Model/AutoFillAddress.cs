/*
 * Stores address-entry data in Realm: the chosen country, province, district and sub-district
 * objects, free-text address and zipcode, and lists of provinces and districts held alongside the
 * choices.
 */
using Realms;
using PropertyChanged;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace solbeto.Model
{
    public class AutoFillAddress : RealmObject
    {
        #region Properties
        [PrimaryKey, DoNotNotify, Preserve]
        public string _id { get; set; }
        [DoNotNotify, Preserve]
        public Country country { get; set; }
        /// <summary>
        /// Realm maps a getter-only IList as a to-many link, so callers add or remove items in the
        /// managed list rather than assigning a new one.
        /// </summary>
        [Preserve]
        public IList<Province> provinces { get; }
        [DoNotNotify, Preserve]
        public Province province { get; set; }
        [Preserve]
        public IList<District> districts { get; }
        [DoNotNotify, Preserve]
        public District district { get; set; }
        [DoNotNotify, Preserve]
        public SubDistrict sub_district { get; set; }
        [DoNotNotify, Preserve]
        public string address { get; set; }
        [DoNotNotify, Preserve]
        public string zipcode { get; set; }

        #endregion
    }
}
