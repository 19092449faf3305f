/*
 * Reports whether wininet considers the machine connected to the internet, discarding the
 * connection-type flags it also returns.
 */
using System.Runtime.InteropServices;

namespace solbeto.Helper
{
    public static class DetectedConnectInternet
    {
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

        public static bool IsConnectedToInternet()
        {
            int desc;
            return InternetGetConnectedState(out desc, 0);
        }
    }
}
