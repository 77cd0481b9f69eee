using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// Space and record counts of one file system of a dedupe volume.
    /// </summary>
    public interface IFileSystemStatistics
    {
        ushort FileSystemDeviceId { get; }

        ulong TotalSectors { get; }

        ulong AllocatedSectors { get; }

        ulong SectorSize { get; }

        ulong TotalRecords { get; }

        ulong AllocatedRecords { get; }
    }
}
