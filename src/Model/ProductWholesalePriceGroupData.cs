using System.Collections.Generic;
using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class ProductWholesalePriceGroupData : RealmObject
    {
        /// <summary>
        /// Realm lists are get-only; change their contents rather than assigning a new list.
        /// </summary>
        public IList<string> product_ids { get; } = new List<string>();
        public IList<WholeSalePrice> wholesale_price_list { get; } = new List<WholeSalePrice>();
    }
}
