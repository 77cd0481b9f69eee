/*
 * Creates VmdkVirtualDisk objects and reports their fixed 512-byte sector size.
 */
using Replay.Common.VddkApi.Contracts;
using Replay.Common.VddkApi.Contracts.NativeTypes;

namespace Replay.Common.Implementation.Virtualization.Vmdk
{
    /// <summary>
    /// Opens <see cref="VmdkVirtualDisk"/> objects.
    /// </summary>
    public class VmdkVirtualDiskFactory : IVmdkVirtualDiskFactory
    {
        public ulong SectorSize
        {
            get { return VmdkVirtualDisk.DefaultSectorSize; }
        }

        public IVmdkVirtualDisk OpenExisting(IVddkConnection connection, string basePath, string snapshotPath, OpenFlags openFlags)
        {
            // Nothing opens here; the disk opens its handles on first use, so a bad path fails
            // then.
            return new VmdkVirtualDisk(connection, basePath, snapshotPath, openFlags);
        }
    }
}
