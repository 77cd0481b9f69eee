using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.Backup
{
    /// <summary>
    /// An index entry with the metadata of its record and the block of the volume it holds. Laid
    /// out as a full entry of an index file (40 bytes), which is the size the index map builder
    /// counts its read positions in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IndexEntryMetadata : IndexEntry
    {
        public RecordMetadata RecordMetadata { get; set; }

        public ulong VolumeBlockOffset { get; set; }
    }
}
