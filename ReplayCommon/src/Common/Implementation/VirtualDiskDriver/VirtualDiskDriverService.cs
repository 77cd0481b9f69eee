// Stand-in for the client of the Windows virtual disk driver (the kernel driver that presents a
// volume image, served by the Core's replay engine, as a disk volume). The driver can't be had
// here: nothing is mounted, so there are no mounts to list or dismount, and a mount is refused.
namespace Replay.Common.Implementation.VirtualDiskDriver
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using Replay.Common.Contracts.VirtualDiskDriver;

    public class VirtualDiskDriverService : IVirtualDiskDriverService
    {
        public IVirtualDiskDriverMount Mount(
            IPAddress serverAddress,
            ushort port,
            string volumeImageId,
            uint epochNumber,
            uint startEpochNumber,
            MountFlags mountFlags,
            string driveLetter,
            string securityProvider,
            NetworkCredential credential)
        {
            throw new NotSupportedException(string.Format(
                "Volume image '{0}' can't be mounted: the virtual disk driver is not installed on this machine.", volumeImageId));
        }

        public IVirtualDiskDriverMount MountWithTimeout(
            IPAddress serverAddress,
            ushort port,
            string volumeImageId,
            uint epochNumber,
            uint startEpochNumber,
            MountFlags mountFlags,
            string driveLetter,
            string securityProvider,
            NetworkCredential credential)
        {
            return Mount(serverAddress, port, volumeImageId, epochNumber, startEpochNumber, mountFlags, driveLetter, securityProvider, credential);
        }

        public IEnumerable<IVirtualDiskDriverMount> GetMounts(bool includeRemote)
        {
            return Enumerable.Empty<IVirtualDiskDriverMount>();
        }

        public void DismountAll()
        {
        }
    }
}
