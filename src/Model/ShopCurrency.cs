using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class ShopCurrency : RealmObject
    {
        public string code { get; set; }
        public string country { get; set; }
        /// <summary>
        /// decimal_places is an int with no range check; negative values are not rejected here.
        /// </summary>
        public int decimal_places { get; set; }
        public string name { get; set; }
        public string name_native { get; set; }
        public string name_plural { get; set; }
        public string symbol { get; set; }
        public string symbol_position { get; set; }
    }
}
