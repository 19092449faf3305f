using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class Denomination : RealmObject
    {
        public string denom { get; set; }
        public string name { get; set; }
        /// <summary>
        /// qty counts pieces: value 5 with qty 4 totals 20.
        /// </summary>
        public double qty { get; set; }
        public int type { get; set; }
        public double value { get; set; }
    }
}
