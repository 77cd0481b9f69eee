/*
 * Describes one replicated volume image in brief: its id, two hashes, its UTC creation time, an
 * orphan flag, the driver volume id, the current and previous epoch numbers and its rollup
 * granularity cell.
 */
using System;
using Replay.Core.Contracts.RecoveryPoints;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "summaryReplicatedVolumeImageInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SummaryReplicatedVolumeImageInfo
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        /// <summary>
        /// HeaderHash is a string while VolumeImageHash is an int, so the two hashes cannot be
        /// compared with each other directly.
        /// </summary>
        [DataMember(Name = "headerHash")]
        public string HeaderHash { get; set; }

        [DataMember(Name = "volumeImageHash")]
        public int VolumeImageHash { get; set; }

        /// <summary>
        /// A plain DateTime, so an unset value reads as DateTime.MinValue.
        /// </summary>
        [DataMember(Name = "utcCreatedTimestamp")]
        public DateTime UtcCreatedTimestamp { get; set; }

        [DataMember(Name = "isOrphaned")]
        public bool IsOrphaned { get; set; }

        [DataMember(Name = "driverVolumeId")]
        public Guid DriverVolumeId { get; set; }

        /// <summary>
        /// Unsigned, so it cannot be negative; with PreviousEpochNumber beside it, one record
        /// carries two epoch values without needing a second lookup.
        /// </summary>
        [DataMember(Name = "epochNumber")]
        public uint EpochNumber { get; set; }

        [DataMember(Name = "previousEpochNumber")]
        public uint PreviousEpochNumber { get; set; }


        /// <summary>
        /// Null until set.
        /// </summary>
        [DataMember(Name = "rollupGranularityCell")]
        public RollupGranularityCell RollupGranularityCell { get; set; }
    }
}
