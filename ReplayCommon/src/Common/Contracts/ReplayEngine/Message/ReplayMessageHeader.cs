using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.ReplayEngine.Message
{
    /// <summary>
    /// The header of every Replay Engine request and response; multi-byte fields are in network
    /// byte order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ReplayMessageHeader
    {
        public uint MagicNumber;

        public ushort MajorVersion;

        public ushort MinorVersion;

        /// <summary>
        /// The request type (a MessageType); in a response, the error code (0 for success).
        /// </summary>
        public uint Type;

        public uint Status;
    }
}
