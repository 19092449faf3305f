namespace solbeto.Model
{
    public class TransactionEnvelope_cauley
    {
        /// <summary>
        /// Wraps one TransactionData_cauley together with the status, message and error fields.
        /// </summary>
        public int httpStatus { get; set; }
        public TransactionData_cauley data { get; set; }
        public string message { get; set; }
        public string modelState { get; set; }
        public ErrorInfo_cauley error { get; set; }
    }
}
