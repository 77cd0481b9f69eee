using System;
using System.Net.Sockets;
using Replay.Common.Contracts.Sockets;

namespace Replay.Common.Implementation.Sockets
{
    public static class SocketExtensions
    {
        /// <summary>Closes the socket and swallows the errors a socket already broken or closed gives.</summary>
        public static void SafeClose(this ISocket socket)
        {
            if (socket == null)
            {
                return;
            }

            try
            {
                socket.Close();
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
