/*
 * Realm-stored EDC type entry with a key and Thai and English names. Unlike EDCPayment, its _id
 * has no PrimaryKey, so Realm does not reject duplicates.
 */
using Realms;

namespace solbeto.Model
{
    public class EDCTypeData : RealmObject
    {
        [PropertyChanged.DoNotNotify]
        public string _id { get; set; }
        [PropertyChanged.DoNotNotify]
        public string key { get; set; }
        [PropertyChanged.DoNotNotify]
        public string name_th { get; set; }
        [PropertyChanged.DoNotNotify]
        public string name_en { get; set; }
        [PropertyChanged.DoNotNotify]
        public string image { get; set; }
    }
}
