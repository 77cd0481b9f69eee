using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// What the dedupe engine keeps about one stored record. The layout is shared with native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RecordMetadata
    {
        public ulong DedupeHash;

        public uint IntegrityChecksum;

        public uint Size;

        /// <summary>
        /// The stored size with the record's mode flags in its high bits (the same field as Size).
        /// </summary>
        public uint TrueSizeAndMode
        {
            get { return Size; }
            set { Size = value; }
        }
    }
}
