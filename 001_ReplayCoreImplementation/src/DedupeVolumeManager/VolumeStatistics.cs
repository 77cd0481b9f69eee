/*
 * Takes a snapshot of the engine's volume statistics, including each file system's sector and
 * record counts, and copies every value at construction. Later changes in the engine therefore do
 * not show here. DeduplicationRatio is computed from the copied record counts each time it is
 * read.
 */
namespace Replay.Core.Implementation.DedupeVolumeManager
{
    using System.Collections.Generic;
    using System.Linq;
    using Contracts.DedupeVolumeManager;

    /// <summary>
    /// Statistics of a dedupe volume as read from the engine. CompressionRatio is computed by the
    /// repository and stored here.
    /// </summary>
    internal sealed class VolumeStatistics : IVolumeStatistics
    {
        public VolumeStatistics(NativeWrapper.DedupeVolumeManager.VolumeStatistics statistics)
        {
            // ToList materializes the per-file-system copies now, rather than re-enumerating the
            // native collection on each read.
            FileSystemStats = statistics.FileSystems.Select(x => (IFileSystemStatistics)new FileSystemStatistics(x)).ToList();
            TotalRecords = statistics.TotalRecords;
            UniqueRecords = statistics.UniqueRecords;
            TotalBytesWritten = statistics.TotalBytesWritten;
            TotalBytesStored = statistics.TotalBytesStored;
        }

        public IEnumerable<IFileSystemStatistics> FileSystemStats { get; private set; }

        public ulong TotalRecords { get; private set; }

        public ulong UniqueRecords { get; private set; }

        public ulong TotalBytesWritten { get; private set; }

        public ulong TotalBytesStored { get; private set; }

        /// <summary>
        /// The share of written records that deduplication saved; 0 before anything was written.
        /// </summary>
        public double DeduplicationRatio
        {
            // With 1,000 total and 250 unique records, the ratio is 1 − 0.25 = 0.75; the zero
            // guard avoids the NaN that 0/0 would give.
            get { return TotalRecords == 0 ? 0 : 1 - ((double)UniqueRecords / TotalRecords); }
        }

        /// <summary>
        /// The only settable property, so the computed compression ratio can be stored after
        /// construction.
        /// </summary>
        public double CompressionRatio { get; set; }

        /// <summary>
        /// A private copy of one file system's counters, taken from the native statistics.
        /// </summary>
        private sealed class FileSystemStatistics : IFileSystemStatistics
        {
            public FileSystemStatistics(NativeWrapper.DedupeVolumeManager.FileSystemStatistics statistics)
            {
                FileSystemDeviceId = statistics.FileSystemDeviceId;
                TotalSectors = statistics.TotalSectors;
                AllocatedSectors = statistics.AllocatedSectors;
                SectorSize = statistics.SectorSize;
                TotalRecords = statistics.TotalRecords;
                AllocatedRecords = statistics.AllocatedRecords;
            }

            public ushort FileSystemDeviceId { get; private set; }

            public ulong TotalSectors { get; private set; }

            public ulong AllocatedSectors { get; private set; }

            public ulong SectorSize { get; private set; }

            public ulong TotalRecords { get; private set; }

            public ulong AllocatedRecords { get; private set; }
        }
    }
}
