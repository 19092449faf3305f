/*
 * Stores an image entry in Realm, keyed by _id, with a name, a description, an integer duration
 * and an integer order.
 */
using Realms;
using PropertyChanged;
using Newtonsoft.Json;

namespace solbeto.Model
{
    public class CustomerDisplayImage : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }

        public string image_name { get; set; }
        public string description { get; set; }

        public int duration { get; set; }

        public int order { get; set; }
    }
}
