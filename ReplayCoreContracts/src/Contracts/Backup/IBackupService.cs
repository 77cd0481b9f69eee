/*
 * Declares the backup service. It starts archive, check and import jobs, reads what an archive at
 * a location holds, cleans archive requests and reads or writes its own configuration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup.Checks;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Common.Contracts.CollectionDataContracts;

namespace Replay.Core.Contracts.Backup
{
    public interface IBackupService
    {
        Guid StartBackup(BackupJobRequest request);
        /// <summary>
        /// Returns a job id, like StartBackup; StartRestore instead returns the background job
        /// itself.
        /// </summary>
        Guid StartCheckBackup(CheckBackupJobRequest request);
        IBackgroundJob StartRestore(RestoreJobRequest request);
        void UpdateRestore(string jobId, BackupLocation location);
        BackupManifestCollection GetBackupManifests(BackupLocation location);
        AgentInfoSummaryCollection GetBackupAgents(BackupLocation location);
        /// <summary>
        /// Needs both a core id and an agent id, because an archive can hold the images of several
        /// cores, each with its own machines.
        /// </summary>
        RecoveryPointBackupInfoCollection GetBackupRecoveryPoints(BackupLocation location, Guid coreId, Guid agentId);
        void CleanAndVerifyBackupJobRequest(BackupJobRequest request);
        BackupServiceConfiguration ReadConfiguration();
        void WriteConfiguration(BackupServiceConfiguration configuration);
    }
}
