namespace solbeto.Model
{
    public class SummaryOnlinePayment
    {
        /// <summary>
        /// The grand total of one online payment, as listed in the summary reports.
        /// </summary>
        public double grand_total { get; set; }
    }
}
