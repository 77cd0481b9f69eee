namespace Replay.Core.Contracts.Mounts
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Mounts;
    using Replay.Common.Contracts.VirtualDiskDriver;
    using Replay.Core.Contracts.RecoveryPoints;

    /// <summary>
    /// The mounts of volume images on the Core.
    /// </summary>
    public interface ILocalMountService
    {
        MountOptions GetMountOptions();

        IEnumerable<ILocalMount> GetMounts();

        IEnumerable<ILocalMount> GetMounts(Guid agentId);

        void DismountAll();

        void DismountAll(Guid agentId);

        void DismountAllForRepository(Guid repositoryId);

        void Dismount(VolumeName mountedVolumeName);

        /// <summary>
        /// Gets the subfolder of the mount point each image is mounted at when a recovery point is mounted at one folder.
        /// </summary>
        Dictionary<IVolumeImage, string> GetSubdirectoriesForVolumeImagesToMount(IEnumerable<IVolumeImage> volumeImagesToMount);

        /// <summary>
        /// Throws when the volume images cannot be mounted this way (for example when they are already).
        /// </summary>
        void VerifyVolumeImagesMountability(MountType mountType, IEnumerable<string> volumeImageIds);

        /// <summary>
        /// Removes what is left of mounts of the repository's images.
        /// </summary>
        void CleanForRepository(Guid repositoryId);

        /// <summary>
        /// Gets the mounts of the driver, each named by the display name of its volume image.
        /// </summary>
        IEnumerable<IVirtualDiskDriverMount> GetMountsWithDisplayName();
    }
}
