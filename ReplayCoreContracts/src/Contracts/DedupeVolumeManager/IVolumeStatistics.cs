using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DedupeVolumeManager
{
    /// <summary>
    /// Statistics of a dedupe volume and of each of its file systems.
    /// </summary>
    public interface IVolumeStatistics
    {
        IEnumerable<IFileSystemStatistics> FileSystemStats { get; }

        ulong TotalRecords { get; }

        ulong UniqueRecords { get; }

        ulong TotalBytesWritten { get; }

        ulong TotalBytesStored { get; }

        double DeduplicationRatio { get; }

        /// <summary>
        /// Computed in the background by the repository and stored here before it is read.
        /// </summary>
        double CompressionRatio { get; set; }
    }
}
