/*
 * Data contract that describes one volume image kept in a backup: the agent and driver volume it
 * came from, its epoch and previous epoch, its names and file system, sizes, encryption key,
 * timestamps, host and cluster facts, and flags for application metadata. It holds data only and
 * has no logic. Each DataMember name is part of the wire format, so renaming one breaks any reader
 * that expects the old name.
 */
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

        /// <summary>
        /// Both epoch numbers are uint, so no value above 4294967295 can be carried, and nothing
        /// here makes PreviousEpochNumber smaller than EpochNumber.
        /// </summary>
        [DataMember(Name = "epochNumber")]
        public uint EpochNumber { get; set; }

        [DataMember(Name = "previousEpochNumber")]
        public uint PreviousEpochNumber { get; set; }

        [DataMember(Name = "volumeName")]
        public Replay.Common.Contracts.Metadata.Storage.VolumeName VolumeName { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "fileSystem")]
        public Replay.Common.Contracts.Metadata.Storage.FileSystemType FileSystem { get; set; }

        /// <summary>
        /// ImageSize, TotalCapacity and UsedCapacity are unsigned 64-bit counts, and the type does
        /// not check that UsedCapacity is at most TotalCapacity.
        /// </summary>
        [DataMember(Name = "imageSize")]
        public ulong ImageSize { get; set; }

        [DataMember(Name = "totalCapacity")]
        public ulong TotalCapacity { get; set; }

        [DataMember(Name = "usedCapacity")]
        public ulong UsedCapacity { get; set; }

        [DataMember(Name = "encryptionKeyId")]
        public string EncryptionKeyId { get; set; }

        /// <summary>
        /// Both timestamps are plain DateTime. The Utc in their names is not enforced, so each
        /// value's Kind is whatever its producer set.
        /// </summary>
        [DataMember(Name = "utcCreatedTimestamp")]
        public DateTime UtcCreatedTimestamp { get; set; }

        [DataMember(Name = "utcModifiedTimestamp")]
        public DateTime UtcModifiedTimestamp { get; set; }

        [DataMember(Name = "dependentVolumeNames")]
        public Replay.Common.Contracts.Metadata.Storage.VolumeNameCollection DependentVolumeNames { get; set; }

        [DataMember(Name = "isEc2Instance")]
        public bool IsEc2Instance { get; set; }

        [DataMember(Name = "protectionGroupName")]
        public string ProtectionGroupName { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        /// <summary>
        /// ClusterType and IsCluster are set separately, and nothing in this type keeps the two
        /// consistent.
        /// </summary>
        [DataMember(Name = "clusterType")]
        public Replay.Common.Contracts.Metadata.Cluster.ClusterTypes ClusterType { get; set; }

        [DataMember(Name = "isCluster")]
        public bool IsCluster { get; set; }

        [DataMember(Name = "isLegacy")]
        public bool IsLegacy { get; set; }

        /// <summary>
        /// The volumes of the machine when the image was taken.
        /// </summary>
        [DataMember(Name = "volumes")]
        public Replay.Common.Contracts.Metadata.Storage.VolumesCollection Volumes { get; set; }

        [DataMember(Name = "hasExchangeMetadata")]
        public bool HasExchangeMetadata { get; set; }

        [DataMember(Name = "hasSqlMetadata")]
        public bool HasSqlMetadata { get; set; }

        [DataMember(Name = "hasOracleMetadata")]
        public bool HasOracleMetadata { get; set; }

        [DataMember(Name = "shadowCopyType")]
        public Replay.Common.Contracts.ShadowCopy.ShadowCopyType ShadowCopyType { get; set; }

        /// <summary>
        /// The application components (databases, mail stores) found on the volume image.
        /// </summary>
        [DataMember(Name = "volumeImageComponents")]
        public Replay.Core.Contracts.RecoveryPoints.Components.VolumeImageComponents VolumeImageComponents { get; set; }
    }
}
