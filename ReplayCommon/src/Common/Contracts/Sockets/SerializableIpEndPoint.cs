using System.Net;
using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Sockets
{
    /// <summary>
    /// An IPv4 end point as it is written into packet headers: the address in network byte order
    /// as read from <see cref="IPAddress.GetAddressBytes"/>, and the port.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SerializableIpEndPoint
    {
        public uint Address;

        public int Port;

        public IPAddress IpAddress()
        {
            return new IPAddress(Address);
        }

        public override string ToString()
        {
            return IpAddress() + ":" + Port;
        }
    }
}
