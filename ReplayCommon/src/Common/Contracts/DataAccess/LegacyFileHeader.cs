using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.DataAccess
{
    /// <summary>
    /// The file header that the driver reads before the volume image header: which volume and epoch,
    /// its sizes and the geometry of its disk.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LegacyFileHeader
    {
        public Guid Guid;

        public uint Epoch;

        public ulong RawDiskTotalSize;

        public ulong TotalSize;

        public uint HeaderLength;

        public DiskGeometry DiskGeometry;
    }
}
