using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Common.Implementation.ReplayEngine.Message
{
    /// <summary>
    /// One step of the authentication handshake; Length bytes of token follow. Command and Length are
    /// in network byte order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Authenticate
    {
        public byte Magic;

        public byte Version;

        public ushort Command;

        public uint Length;
    }
}
