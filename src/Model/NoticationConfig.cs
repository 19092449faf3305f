using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class NoticationConfig : RealmObject
    {
        /// <summary>
        /// Four on/off flags, all false on a new instance. There is no primary key.
        /// </summary>
        public bool clock_in_enable { get; set; }
        public bool open_cash_drawer { get; set; }
        public bool cancel_bill_enable { get; set; }
        public bool sell_product_enable { get; set; }
    }
}
