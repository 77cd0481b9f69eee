/*
 * Builds a snapshot object for one volume image of an archive from the repository, the image's
 * info and the metadata location, then has the dependency injector initialize it before handing it
 * back.
 */
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.BackupStorage;

namespace Replay.Core.Implementation.BackupStorage
{
    /// <summary>
    /// Builds the volume snapshots of an archive (one per volume image in it), with their external
    /// dependencies set.
    /// </summary>
    public class BackupBasedVolumeSnapshotFactory : IBackupBasedVolumeSnapshotFactory
    {
        private readonly IDependencyInjector _dependencyInjector;

        public BackupBasedVolumeSnapshotFactory(IDependencyInjector dependencyInjector)
        {
            _dependencyInjector = dependencyInjector;
        }

        /// <summary>
        /// Each call creates a new snapshot; nothing is cached, so two calls with the same info
        /// give two separate objects.
        /// </summary>
        public BackupBasedVolumeSnapshot Create(IBackupRepository backupRepository, VolumeImageBackupInfo backupInfo, BackupLocation metadataLocation)
        {
            var snapshot = new BackupBasedVolumeSnapshot(backupRepository, backupInfo, metadataLocation);
            // The injector runs before the return, so callers only get a snapshot that has already
            // been initialized.
            _dependencyInjector.InitializeObject(snapshot);
            return snapshot;
        }
    }
}
