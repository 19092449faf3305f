using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// A driver's name and vehicle registration, stored in Realm without a primary key.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class DriverDetail : RealmObject
    {
        public string name { get; set; }
        public string vehicle_registration_number { get; set; }
    }
}
