/*
 * Declares a parameterless factory for backup-based volume snapshot helpers.
 */
namespace Replay.Core.Implementation.BackupStorage
{
    public interface IBackupBasedVolumeSnapshotHelperFactory
    {
        IBackupBasedVolumeSnapshotHelper Create();
    }
}
