namespace Replay.Common.Contracts.VirtualDiskDriver
{
    using System;
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// The virtual disk driver, which presents volume images served by the Core as volumes of this machine.
    /// </summary>
    public interface IVirtualDiskDriverService
    {
        /// <summary>
        /// Mounts the volume image that the server at <paramref name="serverAddress"/> serves.
        /// </summary>
        IVirtualDiskDriverMount Mount(
            IPAddress serverAddress,
            ushort port,
            string volumeImageId,
            uint epochNumber,
            uint startEpochNumber,
            MountFlags mountFlags,
            string driveLetter,
            string securityProvider,
            NetworkCredential credential);

        /// <summary>
        /// Same as <see cref="Mount"/>, giving up when the driver does not answer in time.
        /// </summary>
        IVirtualDiskDriverMount MountWithTimeout(
            IPAddress serverAddress,
            ushort port,
            string volumeImageId,
            uint epochNumber,
            uint startEpochNumber,
            MountFlags mountFlags,
            string driveLetter,
            string securityProvider,
            NetworkCredential credential);

        /// <summary>
        /// Gets the mounts of the driver; <paramref name="includeRemote"/> adds those of other machines' drivers served by this Core.
        /// </summary>
        IEnumerable<IVirtualDiskDriverMount> GetMounts(bool includeRemote);

        void DismountAll();
    }
}
