/*
 * Response code strings; Declined and NoBatch use letters, so the values are not all numeric.
 */
namespace solbeto.EDCLib
{
    public static class ResponseCode
    {
        public const string Approved = "00";
        public const string InvalidCOMPort = "52";
        public const string Declined = "ND";
        public const string NoBatch = "NB";
    }
}
