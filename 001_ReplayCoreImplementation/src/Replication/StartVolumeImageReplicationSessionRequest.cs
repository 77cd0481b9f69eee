/*
 * Opens a replication session as a data contract. The KnownType attribute lets a
 * StartO3EDirectVolumeImageReplicationSessionRequest be sent and read back where this base type is
 * declared, so both kinds of session share one operation. Each DataMember name is the element name
 * on the wire, so renaming one changes what the other side must read.
 */
using System;
using System.Runtime.Serialization;

using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Transfer;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.VSphere.DiskVolumes;

namespace Replay.Core.Implementation.Replication
{
    /// <summary>
    /// What the source Core sends to open the session that receives one volume image on the target:
    /// the image header and its metadata, its size, the key it is encrypted with and how long the
    /// session may stay idle.
    /// </summary>
    [Serializable]
    [DataContract(Name = "startVolumeImageReplicationSessionRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(StartO3EDirectVolumeImageReplicationSessionRequest))]
    public class StartVolumeImageReplicationSessionRequest
    {
        /// <summary>
        /// JobId and AgentId are Guids; an unset one is sent as Guid.Empty rather than left out.
        /// </summary>
        [DataMember(Name = "jobId")]
        public Guid JobId { get; set; }

        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        [DataMember(Name = "header")]
        public VolumeImageHeader Header { get; set; }

        /// <summary>
        /// None of these members set EmitDefaultValue, so a null one is still written, as a nil
        /// element, and reads back as null.
        /// </summary>
        [DataMember(Name = "volumePhysicalDisks")]
        public VolumePhysicalDisksCollection VolumePhysicalDisks { get; set; }

        [DataMember(Name = "esxVolumeSnapshotMetadata")]
        public EsxVolumeSnapshotMetadata EsxVolumeSnapshotMetadata { get; set; }

        [DataMember(Name = "hyperVVolumeSnapshotMetadata")]
        public HyperVVolumeSnapshotMetadata HyperVVolumeSnapshotMetadata { get; set; }

        [DataMember(Name = "shadowCopyFiles")]
        public ShadowCopyFilesCollection ShadowCopyFiles { get; set; }

        [DataMember(Name = "imageSize")]
        public ulong ImageSize { get; set; }

        [DataMember(Name = "totalCapacity")]
        public ulong TotalCapacity { get; set; }

        [DataMember(Name = "isCompressed")]
        public bool IsCompressed { get; set; }

        [DataMember(Name = "isDeduplicated")]
        public bool IsDeduplicated { get; set; }

        /// <summary>
        /// The serializer writes a TimeSpan as an XML duration.
        /// </summary>
        [DataMember(Name = "sessionTimeout")]
        public TimeSpan SessionTimeout { get; set; }

        [DataMember(Name = "encryptionKey")]
        public ExportedKey EncryptionKey { get; set; }
    }
}
