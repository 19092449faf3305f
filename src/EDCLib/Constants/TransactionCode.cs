/*
 * String transaction codes kept as constants. They are not all numeric: CommunicationTest,
 * CommunicationCancel and CardInformation contain letters, so compare them as strings and don't
 * parse them as integers.
 */
namespace solbeto.EDCLib.Constants
{
    public static class TransactionCode
    {
        public const string CreditDebit = "20";
        public const string Void = "26";
        public const string Settlement = "50";
        public const string Wallet = "70";
        public const string Installment = "41";
        public const string CommunicationTest = "D0";
        public const string CommunicationCancel = "D1";
        public const string CardInformation = "I1";
        public const string Refund = "27";
    }
}
