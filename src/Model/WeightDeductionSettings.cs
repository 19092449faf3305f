using solbeto.Helper;
using System.Collections.Generic;

namespace solbeto.Model
{
    public class WeightDeductionSettings
    {
        /// <summary>
        /// The last* fields mirror WeightDeductionItem's value, unit, reason_code and note.
        /// </summary>
        public bool rememberLast { get; set; }
        public double lastValue { get; set; }
        public int lastUnit { get; set; }
        public string lastReasonCode { get; set; }
        public string lastNote { get; set; }
        public List<string> reasons { get; set; }
        public Dictionary<string, WeightDeductionReasons.ReasonDefault> reasonDefaults { get; set; }
    }
}
