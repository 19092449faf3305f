using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class OnlinePayment : RealmObject
    {
        /// <summary>
        /// Keyed by _id. image is kept as a string.
        /// </summary>
        [PrimaryKey]
        public string _id { get; set; }
        public string image { get; set; }
        public string name { get; set; }
        public bool qr_code_enabled { get; set; }
        public string th_name { get; set; }
    }
}
