using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class WeightInfo : RealmObject
    {
        public double weight_net { get; set; }
        public double weight_in { get; set; }
        public double weight_out { get; set; }
        public double weight_deduction { get; set; }
        /// <summary>
        /// weight_deduction_type is an int here, while TruckWeightingPause keeps weightDeductType
        /// as a string.
        /// </summary>
        public int weight_deduction_type { get; set; }
        public string weight_in_at { get; set; }
        public string weight_out_at { get; set; }
        public DriverDetail driver_detail { get; set; }
    }
}
