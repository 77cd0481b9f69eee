/*
 * Holds the details of one volume image, the item type of the VolumeImageInfoCollection that
 * RecoveryPointInfo and VolumeGroupInfo hold. It has no constructor, so each reference member, the
 * header and components included, is null until set.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;
    using System.Collections.Generic;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Repositories;
    using Replay.Common.Contracts.ShadowCopy;
    using Replay.Core.Contracts.RecoveryPoints.Components;
    using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;

    /// <summary>
    /// The details of a volume image.
    /// </summary>
    [DataContract]
    public class VolumeImageInfo
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public DateTime DateTimestamp { get; set; }

        [DataMember]
        public DateTime LastModified { get; set; }

        /// <summary>
        /// The header holds its own name and VolumeImageComponents; nothing here keeps them in step
        /// with VolumeName and VolumeImageComponents below.
        /// </summary>
        [DataMember]
        public VolumeImageHeader Header { get; set; }

        [DataMember]
        public DisksCollection Disks { get; set; }

        [DataMember]
        public VolumeName VolumeName { get; set; }

        [DataMember]
        public string VolumeDisplayName { get; set; }

        [DataMember]
        public ulong Size { get; set; }

        /// <summary>
        /// Status is a VolumeImageStatus value, kept apart from the check bits in State.
        /// </summary>
        [DataMember]
        public VolumeImageStatus Status { get; set; }

        /// <summary>
        /// A set of RecoveryPointComponentStates bits; masking it with PassedFailedUnknownMask
        /// leaves only the pass, fail or unknown result.
        /// </summary>
        [DataMember]
        public RecoveryPointComponentStates State { get; set; }

        [DataMember]
        public string EncryptionKeyId { get; set; }

        [DataMember]
        public bool HasExchangeMetadata { get; set; }

        [DataMember]
        public bool HasSqlServerMetadata { get; set; }

        [DataMember]
        public bool HasOracleMetadata { get; set; }

        [DataMember]
        public VolumeImageComponents VolumeImageComponents { get; set; }

        /// <summary>
        /// The three capacities are separate unsigned values, each set on its own.
        /// </summary>
        [DataMember]
        public ulong UsedCapacity { get; set; }

        [DataMember]
        public ulong RawCapacity { get; set; }

        [DataMember]
        public ulong FormattedCapacity { get; set; }

        [DataMember]
        public FileSystemType FileSystem { get; set; }

        [DataMember]
        public DataSourceType DataSourceType { get; set; }

        [DataMember]
        public bool IsOriginallyOrphaned { get; set; }
    }
}
