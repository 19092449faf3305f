namespace solbeto.Model
{
    public class SOLVENORhowPromptPay
    {
        public string code { get; set; }
        /// <summary>
        /// amount is a double, so decimal sums can carry binary rounding error.
        /// </summary>
        public double amount { get; set; }
    }
}
