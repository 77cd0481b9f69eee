/*
 * Sorts the extents by their first cluster and keys sector sizes by disk number once in the
 * constructor, then answers each query from both. A query intersects its cluster range with every
 * extent in sorted order, so the pieces come back in ascending cluster order. A disk that is
 * missing, or that reports zero bytes per sector, is counted at 512.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Implementation.Storage
{
    /// <summary>
    /// Translates clusters of a volume to disk sectors through the volume's extents: each cluster range is cut
    /// at the extents it crosses, and each piece gets the sector its extent starts at plus its distance into the
    /// extent, in sectors of the extent's disk.
    /// </summary>
    public class LogicalToPhysicalTranslator : ILogicalToPhysicalTranslator
    {
        private const ulong DefaultBytesPerSector = 512;

        private readonly List<LogicalToPhysicalMapping> _mappings;
        private readonly Dictionary<uint, ulong> _bytesPerSector;
        /// <summary>
        /// Bytes per cluster, used to turn a cluster distance into bytes before dividing by the
        /// disk's sector size.
        /// </summary>
        private readonly ulong _clusterSize;

        public LogicalToPhysicalTranslator(IEnumerable<IDiskMetadata> disks, IEnumerable<LogicalToPhysicalMapping> mappings, uint clusterSize)
        {
            if (mappings == null)
            {
                throw new ArgumentNullException("mappings");
            }

            _mappings = mappings.OrderBy(m => m.LogicalClusterOffset).ToList();
            _bytesPerSector = new Dictionary<uint, ulong>();
            foreach (var disk in disks ?? Enumerable.Empty<IDiskMetadata>())
            {
                // If two disks share a number, the one listed later sets the sector size.
                _bytesPerSector[disk.Number] = disk.BytesPerSector;
            }

            _clusterSize = clusterSize;
        }

        public ICollection<LogicalToPhysicalMapping> TranslateLogicalRangeToPhysical(ulong clusterOffset, ulong clusterLength)
        {
            var result = new List<LogicalToPhysicalMapping>();
            // The range end is exclusive; a zero length overlaps nothing, so the result is empty.
            ulong rangeEnd = clusterOffset + clusterLength;

            foreach (var mapping in _mappings)
            {
                ulong mappingEnd = mapping.LogicalClusterOffset + mapping.LogicalClusterLength;
                ulong start = Math.Max(clusterOffset, mapping.LogicalClusterOffset);
                ulong end = Math.Min(rangeEnd, mappingEnd);
                // An extent that does not overlap the range contributes no piece.
                if (start >= end)
                {
                    continue;
                }

                ulong bytesPerSector;
                if (!_bytesPerSector.TryGetValue(mapping.DiskNumber, out bytesPerSector) || bytesPerSector == 0)
                {
                    bytesPerSector = DefaultBytesPerSector;
                }

                // Example: an extent covering clusters 100 to 149 at sector 2048, with 4096-byte
                // clusters and 512-byte sectors; a query for clusters 120 to 129 gives a piece of
                // 10 clusters at sector 2048 + 20 * 4096 / 512 = 2208.
                result.Add(new LogicalToPhysicalMapping
                {
                    DiskNumber = mapping.DiskNumber,
                    LogicalClusterOffset = start,
                    LogicalClusterLength = end - start,
                    PhysicalSectorOffset = mapping.PhysicalSectorOffset + (start - mapping.LogicalClusterOffset) * _clusterSize / bytesPerSector
                });
            }

            return result;
        }
    }
}
