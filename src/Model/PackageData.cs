using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class PackageData : RealmObject
    {
        public int limit_restaurant_device_for_order { get; set; }
        public int limit_restaurant_display { get; set; }
        public string name { get; set; }
    }
}
