using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class MerchantFeeData : RealmObject
    {
        /// <summary>
        /// With no primary key, Realm cannot find and update this object by an id.
        /// </summary>
        public bool is_active { get; set; }
        public string name { get; set; }
        public int type { get; set; }
        public double value { get; set; }
    }
}
