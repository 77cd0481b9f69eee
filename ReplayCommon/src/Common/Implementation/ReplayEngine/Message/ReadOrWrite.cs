using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Common.Implementation.ReplayEngine.Message
{
    /// <summary>
    /// Reads or writes ByteLength bytes of the mounted volume at ByteOffset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ReadOrWrite
    {
        public ulong ByteOffset;

        public uint ByteLength;
    }
}
