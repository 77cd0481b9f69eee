namespace Replay.Core.Contracts.Mounts
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Mounts;
    using Replay.Common.Contracts.VirtualDiskDriver;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Asks to mount one volume image on the Core, as a part of another job.
    /// </summary>
    [DataContract]
    public class LocalMountVolumeImageJobRequest : ChildBackgroundJobRequest
    {
        [IgnoreDataMember]
        public IVolumeImage VolumeImage { get; set; }

        [DataMember]
        public MountFlags MountFlags { get; set; }

        [DataMember]
        public MountType MountType { get; set; }

        /// <summary>
        /// Gets or sets the drive letter or folder to mount at.
        /// </summary>
        [DataMember]
        public string DriveLetter { get; set; }
    }
}
