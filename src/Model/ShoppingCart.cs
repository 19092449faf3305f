using System.Collections.Generic;
using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class ShoppingCart : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public EcommerceUser buyer { get; set; }
        public ReceiverInformation general_buyer { get; set; }
        public Shop myshop { get; set; }
        public string note { get; set; }
        public string order_code { get; set; }
        /// <summary>
        /// Get-only Realm list of Product; add or remove items, never assign.
        /// </summary>
        public IList<Product> order_list { get; } = new List<Product>();
    }
}
