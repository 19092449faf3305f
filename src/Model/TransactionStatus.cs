/*
 * A string pseudo-enum for transaction outcomes, either "success" or "cancel". Each getter returns
 * a new instance, so compare Value.
 */
namespace solbeto.Model
{
    public class TransactionStatus
    {
        private TransactionStatus(string value)
        {
            Value = value;
        }
        public string Value { get; set; }

        public static TransactionStatus success { get { return new TransactionStatus("success"); } }

        public static TransactionStatus cancel { get { return new TransactionStatus("cancel"); } }
    }
}
