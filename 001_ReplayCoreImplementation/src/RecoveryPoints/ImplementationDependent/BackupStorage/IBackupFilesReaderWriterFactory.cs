/*
 * Declares a factory contract that builds a backup-files reader-writer for a backup-based volume
 * snapshot over a collection of backup locations.
 */
using Replay.Core.Contracts.Backup.Locations;
using Locations = Replay.Core.Contracts.Backup.Locations;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    public interface IBackupFilesReaderWriterFactory
    {
        /// <summary>
        /// The two boolean flags are independent, so a caller picks each combination of
        /// includePreviousWrites and writable explicitly.
        /// </summary>
        BackupFilesReaderWriter CreateReaderWriter(
            BackupBasedVolumeSnapshot snapshot,
            Locations.BackupLocationCollection backupLocationCollection,
            bool includePreviousWrites,
            bool writable);
    }
}
