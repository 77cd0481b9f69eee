using Replay.Common.VddkApi.Contracts;
using Replay.Common.VddkApi.Contracts.NativeTypes;

namespace Replay.Common.Implementation.Virtualization.Vmdk
{
    /// <summary>
    /// Opens virtual disks through a connection of the virtual disk library.
    /// </summary>
    public interface IVmdkVirtualDiskFactory
    {
        /// <summary>
        /// Bytes per sector of the disks it opens.
        /// </summary>
        ulong SectorSize { get; }

        /// <summary>
        /// Opens an existing disk: its base disk and the disk of a snapshot (null for the base disk alone).
        /// </summary>
        IVmdkVirtualDisk OpenExisting(IVddkConnection connection, string basePath, string snapshotPath, OpenFlags openFlags);
    }
}
