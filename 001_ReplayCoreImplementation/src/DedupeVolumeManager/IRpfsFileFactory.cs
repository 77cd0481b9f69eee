/*
 * Either creates a file of a given size or opens an existing one by its numeric id, in both cases
 * within a given volume and recovery point file system.
 */
using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.DedupeVolumeManager
{
    public interface IRpfsFileFactory
    {
        IRpfsFileInternal Create(IDedupeVolumeInternal volume, IRecoveryPointFileSystemInternal recoveryPointFileSystem, ulong size);

        IRpfsFileInternal Open(IDedupeVolumeInternal volume, IRecoveryPointFileSystemInternal recoveryPointFileSystem, ulong fileId);
    }
}
