namespace solbeto.Model
{
    public class SummaryMemberPoint
    {
        /// <summary>
        /// These are decimal here, while SummaryReceipt holds the same names as double. Convert
        /// explicitly.
        /// </summary>
        public decimal UsePointValue { get; set; }
        public decimal DiscountPointValue { get; set; }
    }
}
