using System.Collections.Generic;
using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class UserPackageBalancesData : RealmObject
    {
        public UserPackageBalancesDBStatsData db_stats { get; set; }
        /// <summary>
        /// Getter-only, as Realm requires for to-many lists. Add items; never reassign the list.
        /// </summary>
        public IList<ShopMainPackageData> extra_packages { get; } = new List<ShopMainPackageData>();
        public double folder_size { get; set; }
        public ShopMainPackageData main_package { get; set; }
        public PackageData package_info { get; set; }
    }
}
