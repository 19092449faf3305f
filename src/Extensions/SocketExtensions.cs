/*
 * Checks whether a socket is still connected, without sending data.
 */
using System.Net.Sockets;
    
namespace solbeto.Extensions
{
    public static class SocketExtensions
    {
        public static bool IsConnected(this Socket socket)
        {
            try
            {
                // Waits at most one microsecond; readable with zero bytes available means the peer
                // closed, so this returns false.
                return !((socket.Poll(1, SelectMode.SelectRead) && (socket.Available == 0)));
            }
            catch (SocketException) { return false; }
        }

    }
}
