namespace solbeto.Model
{
    public class SummaryEDCPayment
    {
        /// <summary>
        /// The grand total of one EDC payment, as listed in the summary reports.
        /// </summary>
        public double grand_total { get; set; }
    }
}
