/*
 * Describes one archived recovery point as listed by GetBackupRecoveryPoints. It gives the
 * machine, the volume, the epoch number within that volume's chain, and when the point was
 * created.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Backup
{
    [DataContract(Name = "recoveryPointBackupInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RecoveryPointBackupInfo
    {
        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "volumeId")]
        public Guid VolumeId { get; set; }

        [DataMember(Name = "epochNumber")]
        public uint EpochNumber { get; set; }

        [DataMember(Name = "createdTimestamp")]
        public DateTime CreatedTimestamp { get; set; }
    }
}
