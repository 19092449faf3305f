/*
 * Holds KTC response codes as public string constants, so callers compare against names instead of
 * repeating the literal values.
 */
namespace solbeto.EDCLib.Constants
{
    public static class KTCResponseCode
    {
        public const string Approved = "00";
        public const string NotApproved = "05";
        public const string NotResponse = "91";
        public const string SystemMalfuncion = "96";
        public const string UnExpected = "99";
    }
}
