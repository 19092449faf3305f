/*
 * String transaction-type constants for KTC; three of them are two letters, while Echo is four
 * letters.
 */
namespace solbeto.EDCLib.Constants
{
    public static class KTCTransactionType
    {
        public const string Cancel = "CA";
        public const string NotAvailable = "NA";
        public const string Timeout = "TO";
        public const string Echo = "ECHO";
    }
}
