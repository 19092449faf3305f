namespace solbeto.Model
{
    /// <summary>
    /// The change block of PaymentData_tigerstandalone, holding only the dispensed figure.
    /// </summary>
    public class PaymentChange_tigerstandalone
    {
        public double dispensed { get; set; }
    }
}
