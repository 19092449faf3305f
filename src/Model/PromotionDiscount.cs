using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// No primary key, so entries are not looked up or updated by id.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class PromotionDiscount : RealmObject
    {
        public double discount { get; set; }
        public double qty { get; set; }
    }
}
