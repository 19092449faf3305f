/*
 * String request codes; CommunicationCancel here is "0000", a different value from
 * TransactionCode.CommunicationCancel.
 */
namespace solbeto.EDCLib
{
    public static class RequestCode
    {
        public const string Done = "06";
        public const string Busy = "15";
        public const string CommunicationCancel = "0000";
    }
}
