using Replay.Core.Contracts.DedupeVolumeManager;

namespace Replay.Core.Implementation.DedupeVolumeManager
{
    /// <summary>
    /// A dedupe volume as seen by the objects that run operations on it: the operation slots that
    /// Unmount waits for.
    /// </summary>
    public interface IDedupeVolumeInternal : IDedupeVolume
    {
        uint OperationLockCount { get; }

        void AcquireOperationLock();

        void ReleaseOperationLock();
    }
}
