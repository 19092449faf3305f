using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class Courier : RealmObject
    {
        /// <summary>
        /// The Realm primary key, so no two couriers may share an _id.
        /// </summary>
        [PrimaryKey]
        public string _id { get; set; }
        public string name { get; set; }
        public string tracking_url { get; set; }
    }
}
