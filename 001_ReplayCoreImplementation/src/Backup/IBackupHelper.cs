/*
 * Declares helpers for backup locations: verifying a location for backup, optionally asking for
 * write permissions, or for restore, checking that an archive is not empty, and reading manifests,
 * agents and recovery point info from it. Lighter manifest reads work through a disk layout helper
 * instead of a location, optionally for one segment number. It also loads volume image backup info
 * across several locations and maps agents to repositories for restore.
 */
using System.Collections.Generic;

using Replay.Core.Contracts.Agents;
using Replay.Core.Implementation.Backup.Jobs;
using System.Threading;

using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;

namespace Replay.Core.Implementation.Backup
{
    public interface IBackupHelper
    {
        void VerifyBackupLocation(BackupLocation location, bool requestWritePermissions);

        /// <summary>
        /// The manifest list is optional and is null when left out.
        /// </summary>
        void VerifyRestoreLocation(BackupLocation location, bool isSeedDrive, CancellationToken cancellationToken,
            IList<BackupManifest> manifests = null);

        /// <summary>
        /// The same check for a location that holds one segment, whose manifest the caller read.
        /// </summary>
        void VerifyRestoreLocation(BackupLocation location, bool isSeedDrive, CancellationToken cancellationToken,
            BackupManifest manifest);

        void VerifyArchiveIsNotEmpty(BackupLocation location);

        BackupManifest GetBackupManifest(BackupLocation location, System.Guid requestedCoreId);

        BackupManifest GetBackupManifestLight(IDiskLayoutHelper layoutHelper, System.Guid requestedCoreId);
        /// <summary>
        /// Same light read as above, narrowed to the segment with the given number.
        /// </summary>
        BackupManifest GetBackupManifestLight(IDiskLayoutHelper layoutHelper, System.Guid requestedCoreId, uint segmentNumber);

        BackupManifestCollection GetBackupManifests(BackupLocation location);

        AgentInfoSummaryCollection GetBackupAgents(BackupLocation location);

        /// <summary>
        /// Both ids are optional and are Guid.Empty when left out.
        /// </summary>
        RecoveryPointBackupInfoCollection GetBackupRecoveryPointsInfo(BackupLocation location,
                                                                      System.Guid requestedCoreId = default(System.Guid),
                                                                      System.Guid agentId = default(System.Guid));

        /// <summary>
        /// Yields one entry per Guid key, each holding a list of volume image backup infos gathered
        /// from all the given locations.
        /// </summary>
        IEnumerable<KeyValuePair<System.Guid, List<BackupStorage.VolumeImageBackupInfo>>> LoadVolumeImageBackupInfo(IEnumerable<BackupLocation> locations);

        /// <summary>
        /// defaultRepositoryId is optional and is Guid.Empty when left out.
        /// </summary>
        AgentRepositoryRelationshipCollection GetAgentsRepositoriesForRestore(IEnumerable<System.Guid> agentIds,
                                                                              System.Guid defaultRepositoryId = default(System.Guid));
    }
}
