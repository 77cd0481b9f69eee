namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.ShadowCopy;

    /// <summary>
    /// What the volume image header tells of the snapshot it was built from.
    /// </summary>
    [DataContract]
    public class ReplayInfo
    {
        /// <summary>
        /// Gets or sets the id of the volume in the driver that took the snapshot.
        /// </summary>
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the epoch number of the image.
        /// </summary>
        [DataMember]
        public uint Number { get; set; }

        /// <summary>
        /// Gets or sets the epoch number of the image this one's changes apply to; 0 for a base image.
        /// </summary>
        [DataMember]
        public uint PreviousImageNumber { get; set; }

        /// <summary>
        /// Gets or sets the epoch number the volume was restored from before this image was taken; 0 when none.
        /// </summary>
        [DataMember]
        public uint RestoredImageNumber { get; set; }

        [DataMember]
        public DateTime UtcTimestamp { get; set; }

        [DataMember]
        public ShadowCopyType ShadowCopyType { get; set; }

        [DataMember]
        public string ProtectionGroupName { get; set; }

        [DataMember]
        public VolumeNameCollection DependentVolumeNames { get; set; }

        [DataMember]
        public RollupGranularityCell RollupGranularityCell { get; set; }

        /// <summary>
        /// Gets or sets the file id of the writable version of the image; 0 when it has none.
        /// </summary>
        [DataMember]
        public ulong WritableVersionId { get; set; }

        [DataMember]
        public ulong WritableCapacity { get; set; }

        [DataMember]
        public bool RestoredFromArchive { get; set; }

        [DataMember]
        public string LogTruncationTargets { get; set; }
    }
}
