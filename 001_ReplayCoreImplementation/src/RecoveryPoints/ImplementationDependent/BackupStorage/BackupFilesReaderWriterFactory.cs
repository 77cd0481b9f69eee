/*
 * Creates a combined reader-writer for a snapshot and its backup locations, then runs the injector
 * on it before returning it, so callers receive it with its external dependencies already filled
 * in.
 */
using Replay.Core.Contracts.Utilities;
using Locations = Replay.Core.Contracts.Backup.Locations;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    /// <summary>
    /// Builds combined reader-writers over the backup files of a volume snapshot, with their
    /// external dependencies set.
    /// </summary>
    public class BackupFilesReaderWriterFactory : IBackupFilesReaderWriterFactory
    {
        private readonly IDependencyInjector _dependencyInjector;

        public BackupFilesReaderWriterFactory(IDependencyInjector dependencyInjector)
        {
            _dependencyInjector = dependencyInjector;
        }

        public BackupFilesReaderWriter CreateReaderWriter(
            BackupBasedVolumeSnapshot snapshot,
            Locations.BackupLocationCollection backupLocationCollection,
            bool includePreviousWrites,
            bool writable)
        {
            // Both flags are passed to the constructor unchanged; the factory adds no logic of its
            // own.
            var readerWriter = new BackupFilesReaderWriter(snapshot, backupLocationCollection, includePreviousWrites, writable);
            _dependencyInjector.InitializeObject(readerWriter);
            return readerWriter;
        }
    }
}
