/*
 * Declares a factory contract that combines a backup-based volume snapshot with a collection of
 * backup locations to produce a raw backup-files reader.
 */
using Replay.Core.Contracts.Backup.Locations;
using Locations = Replay.Core.Contracts.Backup.Locations;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    public interface IBackupFilesReaderRawFactory
    {
        BackupFilesReaderRaw CreateReader(
            BackupBasedVolumeSnapshot snapshot,
            Locations.BackupLocationCollection backupLocationCollection);
    }
}
