namespace Replay.Core.Contracts.Mounts
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Mounts;
    using Replay.Common.Contracts.VirtualDiskDriver;

    /// <summary>
    /// The checks made before volume images are mounted; each throws when its check fails.
    /// </summary>
    public interface IVolumeImageMountabilityValidator
    {
        /// <summary>
        /// Checks that each requested image is one of the recovery point's images.
        /// </summary>
        void ValidateVolumeImagesExistence(IEnumerable<string> requestedVolumeImageIds, IEnumerable<string> existingVolumeImageIds);

        /// <summary>
        /// Checks that none of the encryption keys of the recovery point is locked.
        /// </summary>
        void ValidateRecoveryPointLockedKeys(IEnumerable<string> lockedKeys);

        /// <summary>
        /// Checks that the mount point can hold the volumes and is not in use by another mount.
        /// </summary>
        void ValidateMountPoint(string mountPoint, IEnumerable<string> volumeDisplayNames, IEnumerable<string> existingMountPoints);

        void ValidateShareName(string shareName);

        void ValidateAllowedGroupName(string allowedGroupName);

        /// <summary>
        /// Checks that the images are not mounted already in a way that rules this mount out.
        /// </summary>
        void VerifyVolumeImagesMountability(MountType mountType, IEnumerable<string> volumeImageIds, IEnumerable<IVirtualDiskDriverMount> alreadyMountedVolumes);

        /// <summary>
        /// Checks that the operating system of the Core can read the file systems of the volumes.
        /// </summary>
        void ValidateFileSystemIsSupportedByOs(IEnumerable<Volume> volumes, CoreSummaryMetadata coreMetadata, AgentMetadata agentMetadata);

        /// <summary>
        /// Checks that the Core can read the volumes that Windows deduplication was enabled on.
        /// </summary>
        void ValidateDeduplicationCompatibility(IEnumerable<Volume> volumes, CoreSummaryMetadata coreMetadata, AgentMetadata agentMetadata);
    }
}
