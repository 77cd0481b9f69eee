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
        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the epoch number of the image.
        /// </summary>
        [DataMember(Order = 2)]
        public uint Number { get; set; }

        /// <summary>
        /// Gets or sets the epoch number of the image this one's changes apply to; 0 for a base image.
        /// </summary>
        [DataMember(Order = 3)]
        public uint PreviousImageNumber { get; set; }

        /// <summary>
        /// Gets or sets the epoch number the volume was restored from before this image was taken; 0 when none.
        /// </summary>
        [DataMember(Order = 4)]
        public uint RestoredImageNumber { get; set; }

        [DataMember(Order = 5)]
        public DateTime UtcTimestamp { get; set; }

        [DataMember(Order = 6)]
        public ShadowCopyType ShadowCopyType { get; set; }

        [DataMember(Order = 7)]
        public string ProtectionGroupName { get; set; }

        [DataMember(Order = 8)]
        public VolumeNameCollection DependentVolumeNames { get; set; }

        [DataMember(Order = 9)]
        public RollupGranularityCell RollupGranularityCell { get; set; }

        /// <summary>
        /// Gets or sets the file id of the writable version of the image; 0 when it has none.
        /// </summary>
        [DataMember(Order = 10)]
        public ulong WritableVersionId { get; set; }

        [DataMember(Order = 11)]
        public ulong WritableCapacity { get; set; }

        [DataMember(Order = 12)]
        public bool RestoredFromArchive { get; set; }

        [DataMember(Order = 13)]
        public string LogTruncationTargets { get; set; }
    }
}
