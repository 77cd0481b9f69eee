namespace Replay.Core.Contracts.Mounts
{
    using System;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Mounts;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// A volume image mounted on the Core.
    /// </summary>
    public interface ILocalMount
    {
        IVolumeImage VolumeImage { get; }

        /// <summary>
        /// Gets the name of the volume the driver created for the mount.
        /// </summary>
        VolumeName MountedVolume { get; }

        /// <summary>
        /// Gets the drive letter or folder the volume is mounted at.
        /// </summary>
        string MountedVolumeDisplayName { get; }

        MountType MountType { get; }

        /// <summary>
        /// Gets the name of the network share of the mount, or null when it has none.
        /// </summary>
        string NetworkShareName { get; }

        bool IsDismounted { get; }

        LocalMountInfo GetInfo();

        void Mount();

        void Dismount();
    }
}
