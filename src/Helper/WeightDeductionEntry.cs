namespace solbeto.Helper
{
    /// <summary>
    /// One deduction from a gross weight: an amount in the weight's unit (Unit 0) or a percentage
    /// of the gross (Unit 1), with its reason and note.
    /// </summary>
    public class WeightDeductionEntry
    {
        public WeightDeductionEntry(double value, int unit, string reason, string note)
        {
            Value = value;
            Unit = unit;
            Reason = reason;
            Note = note;
        }

        public double Value { get; }
        public int Unit { get; }
        public string Reason { get; }
        public string Note { get; }

        public bool IsPercent => Unit == 1;
    }
}
