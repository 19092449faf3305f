// Stand-in for Microsoft.AppCenter (the App Center SDK core): the members the program calls.
// No App Center service is reached; nothing is recorded or sent.
namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void SetUserId(string userId)
        {
        }
    }
}
