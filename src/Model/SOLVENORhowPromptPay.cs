namespace solbeto.Model
{
    public class SOLVENORhowPromptPay
    {
        public double amount { get; set; }
    }
}
