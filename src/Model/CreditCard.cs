/*
 * Stores a credit card entry in Realm under _id, with two name fields and an image string.
 */
using Newtonsoft.Json;
using PropertyChanged;
using Realms;

namespace solbeto.Model
{
    public class CreditCard : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }

        public string name_th { get; set; }

        public string name_en { get; set; }

        public string image { get; set; }
    }
}
