/*
 * Describes one machine's data on a seed drive: when the entry was created, the UTC range of its
 * recovery points and the volume image ids of the latest recovery point.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication.SeedDrive
{
    [Serializable]
    [DataContract(Name = "agentSeedDriveInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentSeedDriveInfo
    {
        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        /// <summary>
        /// A DateTime, not nullable, so an unset value reads as DateTime.MinValue.
        /// </summary>
        [DataMember(Name = "utcCreatedTimestamp")]
        public DateTime UtcCreatedTimestamp { get; set; }

        [DataMember(Name = "utcEarliestRecoveryPointTimestamp")]
        public DateTime UtcEarliestRecoveryPointTimestamp { get; set; }

        [DataMember(Name = "utcLatestRecoveryPointTimestamp")]
        public DateTime UtcLatestRecoveryPointTimestamp { get; set; }

        [DataMember(Name = "latestRecoveryPointVolumeImageIds")]
        public SeedDriveVolumeImageIdCollection LatestRecoveryPointVolumeImageIds { get; set; }
        
        public AgentSeedDriveInfo()
        {
            // The id list starts empty so callers can add to it at once; the three timestamps stay
            // at DateTime.MinValue until set.
            LatestRecoveryPointVolumeImageIds = new SeedDriveVolumeImageIdCollection();
        }
    }
}
