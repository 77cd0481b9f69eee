namespace Replay.Core.Contracts.RecoveryPoints
{
    using System.Collections.Generic;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Storage;

    /// <summary>
    /// A disk of a protected machine as the volume images of a recovery point describe it.
    /// </summary>
    public interface IRecoveryPointDiskMetadata : IDiskMetadata
    {
        /// <summary>
        /// Gets the id of the disk.
        /// </summary>
        System.Guid Id { get; }

        /// <summary>
        /// Gets the physical disk the agent reported, with its geometry.
        /// </summary>
        VolumePhysicalDisk PhysicalDiskInfo { get; }

        /// <summary>
        /// Gets the volumes of the recovery point that lie on this disk.
        /// </summary>
        ICollection<IVolumeMetadata> GetVolumes();
    }
}
