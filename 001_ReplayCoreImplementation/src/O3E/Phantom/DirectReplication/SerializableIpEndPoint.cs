using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.InteropServices;

namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    /// <summary>
    /// An IPv4 end point as a blittable value, to travel inside data packets. <see cref="Address"/>
    /// holds the address bytes in network order, read as a machine-order uint (as
    /// BitConverter.ToUInt32 of IPAddress.GetAddressBytes gives).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Wire structure")]
    public struct SerializableIpEndPoint
    {
        public uint Address { get; set; }

        public int Port { get; set; }

        public IPAddress IpAddress()
        {
            return new IPAddress(BitConverter.GetBytes(Address));
        }

        public IPEndPoint ToIpEndPoint()
        {
            return new IPEndPoint(IpAddress(), Port);
        }

        public override string ToString()
        {
            return IpAddress() + ":" + Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
