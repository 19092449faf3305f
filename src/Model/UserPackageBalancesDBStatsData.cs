using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class UserPackageBalancesDBStatsData : RealmObject
    {
        public double dataSize { get; set; }
    }
}
