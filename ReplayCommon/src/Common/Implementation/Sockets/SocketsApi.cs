/*
 * Static entry points that convert 16-, 32- and 64-bit unsigned numbers between network and host
 * byte order. Each one delegates to the extension method of the same name from the DataAccess
 * namespace, so the conversion itself lives there.
 */
using Replay.Common.Implementation.DataAccess;

namespace Replay.Common.Implementation.Sockets
{
    /// <summary>
    /// Byte order of the numbers that travel over the Core's socket protocols (network order is big-endian).
    /// </summary>
    public static class SocketsApi
    {
        public static ushort NetworkToHostOrder(ushort value)
        {
            return value.NetworkToHostOrder();
        }

        public static uint NetworkToHostOrder(uint value)
        {
            return value.NetworkToHostOrder();
        }

        public static ulong NetworkToHostOrder(ulong value)
        {
            return value.NetworkToHostOrder();
        }

        public static ushort HostToNetworkOrder(ushort value)
        {
            return value.HostToNetworkOrder();
        }

        public static uint HostToNetworkOrder(uint value)
        {
            return value.HostToNetworkOrder();
        }

        public static ulong HostToNetworkOrder(ulong value)
        {
            return value.HostToNetworkOrder();
        }
    }
}
