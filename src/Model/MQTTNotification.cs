using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class MQTTNotification : RealmObject
    {
        /// <summary>
        /// Keyed by id rather than _id as in the other Realm models. timestamp is kept as text.
        /// </summary>
        [PrimaryKey]
        public string id { get; set; }
        public string category { get; set; }
        public string command { get; set; }
        public string detail { get; set; }
        public bool read { get; set; }
        public string subcategory { get; set; }
        public string subtitle { get; set; }
        public string timestamp { get; set; }
        public string title { get; set; }
        public string ver { get; set; }
    }
}
