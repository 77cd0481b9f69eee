using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.DedupeVolumeManager
{
    /// <summary>
    /// The recovery point file system as seen by its volume and its files: open files are shared
    /// between callers and closed when the last one lets go, or all at once before an unmount.
    /// </summary>
    public interface IRecoveryPointFileSystemInternal : IRecoveryPointFileSystem
    {
        /// <summary>
        /// Closes every file still open; called by the volume while it holds all operation slots.
        /// </summary>
        void CloseOpenRpfsFiles();

        /// <summary>
        /// Called by a file when one of its callers disposes it.
        /// </summary>
        void ReleaseFile(IRpfsFileInternal file);
    }
}
