using System.Collections.Generic;
using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class Promotion : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public string barcode { get; set; }
        /// <summary>
        /// Realm lists cannot be reassigned; change their contents with Add or Remove.
        /// </summary>
        public IList<ProductBuffet> buffetProducts { get; } = new List<ProductBuffet>();
        public DayActive days_active { get; set; }
        /// <summary>
        /// Start and end date and time are separate strings; no format is enforced here.
        /// </summary>
        public string end_date { get; set; }
        public string end_time { get; set; }
        public bool expiredBeforeDays { get; set; }
        public IList<Product> inputProducts { get; } = new List<Product>();
        public bool limit_status { get; set; }
        public double limited_balance { get; set; }
        public string note { get; set; }
        public IList<PromotionDiscount> outputDiscounts { get; } = new List<PromotionDiscount>();
        public string start_date { get; set; }
        public string start_time { get; set; }
        public string status { get; set; }
        public string title { get; set; }
        /// <summary>
        /// A link to another stored object, not a copy of its fields.
        /// </summary>
        public PromotionType type { get; set; }
        public double discount_max { get; set; }
        public double qty { get; set; }
        public double qty_max { get; set; }
    }
}
