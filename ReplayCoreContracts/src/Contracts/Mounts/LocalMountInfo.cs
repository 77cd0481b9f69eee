/*
 * Serializable snapshot of one local mount, the type ILocalMount.GetInfo returns, pairing the
 * mounted volume's names and share with summaries of its volume image and recovery point.
 */
namespace Replay.Core.Contracts.Mounts
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Mounts;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// A volume image mounted on the Core, as shown to the user.
    /// </summary>
    [DataContract]
    public class LocalMountInfo
    {
        [DataMember]
        public VolumeName MountedVolume { get; set; }

        [DataMember]
        public string MountedVolumeDisplayName { get; set; }

        [DataMember]
        public MountType MountType { get; set; }

        [DataMember]
        public string NetworkShareName { get; set; }

        /// <summary>
        /// A summary type, unlike RemoteMountInfo, which carries the full VolumeImageInfo and
        /// RecoveryPointInfo.
        /// </summary>
        [DataMember]
        public VolumeImageSummaryInfo VolumeImageInfo { get; set; }

        [DataMember]
        public RecoveryPointSummaryInfo RecoveryPointInfo { get; set; }
    }
}
