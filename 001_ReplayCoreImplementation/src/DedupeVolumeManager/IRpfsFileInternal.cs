using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.DedupeVolumeManager
{
    /// <summary>
    /// An open RPFS file shared by several callers; each Open adds a reference and each Dispose
    /// takes one away.
    /// </summary>
    public interface IRpfsFileInternal : IRpfsFile
    {
        int ReferenceCount { get; }

        void AddReference();

        /// <summary>
        /// Takes away one reference and returns how many are left.
        /// </summary>
        int RemoveReference();

        /// <summary>
        /// Closes the native file regardless of the references left.
        /// </summary>
        void Close();

        /// <summary>
        /// Deletes the native file; the file must not be in use by other callers.
        /// </summary>
        void Delete();
    }
}
