using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class UserPackageBalancesDBStatsData : RealmObject
    {
        /// <summary>
        /// Data size of the database named in db, kept as a double.
        /// </summary>
        public double dataSize { get; set; }
        public string db { get; set; }
    }
}
