using System.Collections.Generic;
using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class WeightAdjustment : RealmObject
    {
        /// <summary>
        /// Getter-only, as Realm lists must be. Add items rather than assigning a list.
        /// </summary>
        public IList<WeightDeductionItem> deduction_items { get; } = new List<WeightDeductionItem>();
        public double weight_gross { get; set; }
        public double weight_net { get; set; }
    }
}
