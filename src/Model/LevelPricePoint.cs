/*
 * Realm-stored tier row that pairs a level number with its price and point values per level.
 */
using Realms;

namespace solbeto.Model
{
    public class LevelPricePoint : RealmObject
    {
        [PropertyChanged.DoNotNotify]
        public int level { get; set; }
        [PropertyChanged.DoNotNotify]
        public double price_per_level { get; set; }
        [PropertyChanged.DoNotNotify]
        public double point_per_level { get; set; }
    }
}
