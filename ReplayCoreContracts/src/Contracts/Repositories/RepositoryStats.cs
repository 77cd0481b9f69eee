using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Space savings of a repository.
    /// </summary>
    [DataContract]
    public class RepositoryStats
    {
        public RepositoryStats()
        {
        }

        /// <summary>
        /// Takes the ratios from the statistics of the dedupe volume; the total savings combine
        /// deduplication and compression.
        /// </summary>
        public RepositoryStats(IVolumeStatistics statistics)
        {
            if (statistics != null)
            {
                DeduplicationRatio = statistics.DeduplicationRatio;
                CompressionRatio = statistics.CompressionRatio;
                TotalSavingsRatio = 1 - ((1 - DeduplicationRatio) * (1 - CompressionRatio));
                DedupeMisses = statistics.UniqueRecords;
                DedupeHits = statistics.TotalRecords >= statistics.UniqueRecords ? statistics.TotalRecords - statistics.UniqueRecords : 0;
            }
        }

        [DataMember]
        public double CompressionRatio { get; set; }

        [DataMember]
        public double DeduplicationRatio { get; set; }

        [DataMember]
        public double TotalSavingsRatio { get; set; }

        /// <summary>
        /// Gets or sets how many records written were found already stored.
        /// </summary>
        [DataMember]
        public ulong DedupeHits { get; set; }

        /// <summary>
        /// Gets or sets how many records written were new and stored.
        /// </summary>
        [DataMember]
        public ulong DedupeMisses { get; set; }
    }
}
