using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class ShopMainPackageData : RealmObject
    {
        /// <summary>
        /// Expiry is text; no date format is enforced here.
        /// </summary>
        public string expired_date { get; set; }
        public bool is_unsubscribed { get; set; }
        public PackageData package { get; set; }
    }
}
