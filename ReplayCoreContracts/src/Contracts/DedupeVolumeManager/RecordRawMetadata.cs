using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// A record's metadata together with its id and reference count, as read back from a volume.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RecordRawMetadata
    {
        public ulong RecordId;

        public RecordMetadata RecordMetadata;

        public uint References;
    }
}
