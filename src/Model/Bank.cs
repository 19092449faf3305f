/*
 * Realm-persisted bank record with Thai and English names, an abbreviation and an image string,
 * keyed by _id.
 */
using Realms;
using System.Net.NetworkInformation;
using PropertyChanged;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    [AddINotifyPropertyChangedInterface]
    public class Bank : RealmObject
    {
        /// <summary>
        /// Unlike BalancesData, _id has no default and stays null until it is assigned.
        /// </summary>
        [PrimaryKey]
        [Preserve]
        [DoNotNotify]
        public string _id { get; set; }

        [Preserve]
        [DoNotNotify]
        public string name_th { get; set; }

        [Preserve]
        [DoNotNotify]
        public string name_en { get; set; }

        [Preserve]
        [DoNotNotify]
        public string abbreviation { get; set; }

        [Preserve]
        [DoNotNotify]
        public string image { get; set; }
    }
}
