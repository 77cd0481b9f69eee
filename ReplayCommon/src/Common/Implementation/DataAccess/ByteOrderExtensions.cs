/*
 * Extension methods that convert unsigned 16, 32 and 64-bit values between host and network byte
 * order through the matching signed overloads of IPAddress, which only take signed types. On a
 * little-endian host 0x1234 becomes 0x3412, and NetworkToHostOrder turns it back. On a big-endian
 * host both directions return the value unchanged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Net;

namespace Replay.Common.Implementation.DataAccess
{
    /// <summary>
    /// Converts numbers between host and network (big-endian) byte order.
    /// </summary>
    public static class ByteOrderExtensions
    {
        public static ushort HostToNetworkOrder(this ushort value)
        {
            return (ushort)IPAddress.HostToNetworkOrder((short)value);
        }

        public static uint HostToNetworkOrder(this uint value)
        {
            return (uint)IPAddress.HostToNetworkOrder((int)value);
        }

        public static ulong HostToNetworkOrder(this ulong value)
        {
            return (ulong)IPAddress.HostToNetworkOrder((long)value);
        }

        public static ushort NetworkToHostOrder(this ushort value)
        {
            return (ushort)IPAddress.NetworkToHostOrder((short)value);
        }

        public static uint NetworkToHostOrder(this uint value)
        {
            return (uint)IPAddress.NetworkToHostOrder((int)value);
        }

        public static ulong NetworkToHostOrder(this ulong value)
        {
            return (ulong)IPAddress.NetworkToHostOrder((long)value);
        }
    }
}
