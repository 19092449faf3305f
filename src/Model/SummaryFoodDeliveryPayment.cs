namespace solbeto.Model
{
    public class SummaryFoodDeliveryPayment
    {
        /// <summary>
        /// The grand total of one food-delivery payment, as listed in the summary reports.
        /// </summary>
        public double grand_total { get; set; }
    }
}
