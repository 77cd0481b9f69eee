using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.DataAccess
{
    /// <summary>
    /// The geometry of the disk a volume was on, as the driver reads it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DiskGeometry
    {
        public ulong Cylinders;

        public uint TracksPerCylinder;

        public uint SectorsPerTrack;

        public uint BytesPerSector;
    }
}
