namespace solbeto.Model
{
    /// <summary>
    /// A response wrapper. data, message and error are reference types and may each be null.
    /// </summary>
    public class PaymentEnvelope_tigerstandalone
    {
        public int httpStatus { get; set; }
        public PaymentData_tigerstandalone data { get; set; }
        public string message { get; set; }
        public string modelState { get; set; }
        public ErrorInfo_cauley error { get; set; }
    }
}
