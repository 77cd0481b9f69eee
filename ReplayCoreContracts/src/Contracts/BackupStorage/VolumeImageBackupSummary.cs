using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.Agents.Groups;

namespace Replay.Core.Contracts.BackupStorage
{
    [DataContract(Name = "volumeImageBackupSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VolumeImageBackupSummary
    {
        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "driverVolumeId")]
        public Guid DriverVolumeId { get; set; }

        [DataMember(Name = "epochNumber")]
        public uint EpochNumber { get; set; }

        [DataMember(Name = "previousEpochNumber")]
        public uint PreviousEpochNumber { get; set; }

        [DataMember(Name = "volumeName")]
        public string VolumeName { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "fileSystem")]
        public string FileSystem { get; set; }

        [DataMember(Name = "imageSize")]
        public ulong ImageSize { get; set; }

        [DataMember(Name = "totalCapacity")]
        public ulong TotalCapacity { get; set; }

        [DataMember(Name = "usedCapacity")]
        public ulong UsedCapacity { get; set; }

        [DataMember(Name = "encryptionKeyId")]
        public string EncryptionKeyId { get; set; }

        [DataMember(Name = "utcCreatedTimestamp")]
        public DateTime UtcCreatedTimestamp { get; set; }

        [DataMember(Name = "utcModifiedTimestamp")]
        public DateTime UtcModifiedTimestamp { get; set; }

        [DataMember(Name = "dependentVolumeNames")]
        public Replay.Common.Contracts.Metadata.Storage.VolumeNameCollection DependentVolumeNames { get; set; }
    }
}
