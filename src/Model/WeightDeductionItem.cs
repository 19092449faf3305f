using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class WeightDeductionItem : RealmObject
    {
        public string note { get; set; }
        public string reason_code { get; set; }
        /// <summary>
        /// unit is stored as an int code, like WeightDeductionSettings.lastUnit.
        /// </summary>
        public int unit { get; set; }
        public double value { get; set; }
    }
}
