using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class FoodDelivery : RealmObject
    {
        /// <summary>
        /// Realm rejects a second object with the same _id unless it is added as an update.
        /// </summary>
        [PrimaryKey]
        public string _id { get; set; }
        public bool is_default_food_delivery { get; set; }
        public string name { get; set; }
    }
}
