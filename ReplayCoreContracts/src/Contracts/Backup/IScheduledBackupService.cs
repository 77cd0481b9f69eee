/*
 * Exposes the scheduled archive jobs and acts on them in batches. Each of the force, pause, resume
 * and delete calls takes a collection of schedule ids.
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
    public interface IScheduledBackupService
    {
        ScheduledArchivesSettings ScheduledBackups { get; }
        /// <summary>
        /// Takes one schedule id and a timestamp of the same kind as
        /// ScheduledBackupJobConfiguration.LastArchivedRecoveryPointTimestamp.
        /// </summary>
        void SetLastArchivedRecoveryPointTimestamp(Guid scheduleId, DateTime lastArchivedRecoveryPointTimestamp);
        void ForceScheduledBackup(GuidCollection schedules);
        void PauseScheduledBackup(GuidCollection schedules);
        void ResumeScheduledBackup(GuidCollection schedules);
        void DeleteScheduledBackup(GuidCollection schedules);
    }
}
