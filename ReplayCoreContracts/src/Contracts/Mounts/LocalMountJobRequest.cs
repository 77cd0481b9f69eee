namespace Replay.Core.Contracts.Mounts
{
    using System;
    using System.Runtime.Serialization;
    using Replay.Common.Contracts.Mounts;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// Asks to mount volume images of a recovery point on the Core.
    /// </summary>
    [DataContract]
    public class LocalMountJobRequest : BackgroundJobRequest
    {
        public LocalMountJobRequest()
        {
            VolumeImagesToMount = new VolumeImageIdsCollection();
        }

        [DataMember]
        public string RecoveryPointId { get; set; }

        /// <summary>
        /// Gets or sets the ids of the volume images to mount.
        /// </summary>
        [DataMember]
        public VolumeImageIdsCollection VolumeImagesToMount { get; set; }

        [DataMember]
        public MountType MountType { get; set; }

        /// <summary>
        /// Gets or sets the folder to mount at; each volume gets a subfolder of it.
        /// </summary>
        [DataMember]
        public string MountPoint { get; set; }

        /// <summary>
        /// Gets or sets the name of the network share to create for the mount, or null.
        /// </summary>
        [DataMember]
        public string ShareName { get; set; }

        /// <summary>
        /// Gets or sets the group that may use the share.
        /// </summary>
        [DataMember]
        public string ShareAllowedGroup { get; set; }

        /// <summary>
        /// Gets or sets the passphrase of the encryption key of a recovery point in cloud storage.
        /// </summary>
        [DataMember]
        public string EncryptionKeyPassphrase { get; set; }

        /// <summary>
        /// Gets or sets the command of the cloud service the mount was asked by, or null.
        /// </summary>
        [DataMember]
        public string CommandId { get; set; }
    }
}
