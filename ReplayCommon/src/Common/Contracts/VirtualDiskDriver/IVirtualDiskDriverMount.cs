namespace Replay.Common.Contracts.VirtualDiskDriver
{
    using System;
    using Replay.Common.Contracts.Metadata.Storage;

    /// <summary>
    /// A volume image mounted as a volume by the virtual disk driver.
    /// </summary>
    public interface IVirtualDiskDriverMount
    {
        /// <summary>
        /// Gets the drive letter or folder the volume is mounted at; empty once the mount point was deleted.
        /// </summary>
        string MountPoint { get; }

        string VolumeImageId { get; }

        /// <summary>
        /// Gets the flags the volume was mounted with, and how the driver presents it (MountDeviceFlags).
        /// </summary>
        MountFlags Flags { get; }

        /// <summary>
        /// Gets the name of the volume the driver created.
        /// </summary>
        VolumeName VirtualVolumeName { get; }

        void Dismount();
    }
}
