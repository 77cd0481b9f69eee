/*
 * Creates raw readers over the backup files of a volume snapshot. The dependency injector
 * completes each reader before it is returned.
 */
using Replay.Core.Contracts.Utilities;
using Locations = Replay.Core.Contracts.Backup.Locations;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage
{
    /// <summary>
    /// Builds raw readers over the backup files of a volume snapshot, with their external
    /// dependencies set.
    /// </summary>
    public class BackupFilesReaderRawFactory : IBackupFilesReaderRawFactory
    {
        private readonly IDependencyInjector _dependencyInjector;

        public BackupFilesReaderRawFactory(IDependencyInjector dependencyInjector)
        {
            _dependencyInjector = dependencyInjector;
        }

        public BackupFilesReaderRaw CreateReader(
            BackupBasedVolumeSnapshot snapshot,
            Locations.BackupLocationCollection backupLocationCollection)
        {
            var reader = new BackupFilesReaderRaw(snapshot, backupLocationCollection);
            // The reader's index map service and snapshot helper factory are set as external
            // dependencies. Its Initialize uses both of them to open the index map and the data
            // file readers.
            _dependencyInjector.InitializeObject(reader);
            return reader;
        }
    }
}
