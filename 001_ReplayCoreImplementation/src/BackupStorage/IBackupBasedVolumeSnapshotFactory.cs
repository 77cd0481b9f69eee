/*
 * Declares building a backup-based volume snapshot from a backup repository, a volume image's
 * backup info and the location holding metadata.
 */
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage;

namespace Replay.Core.Implementation.BackupStorage
{
    public interface IBackupBasedVolumeSnapshotFactory
    {
        BackupBasedVolumeSnapshot Create(IBackupRepository backupRepository, VolumeImageBackupInfo backupInfo, BackupLocation metadataLocation);
    }
}
