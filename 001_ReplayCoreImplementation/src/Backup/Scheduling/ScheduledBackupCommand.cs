/*
 * Starts one scheduled backup run from a stored job configuration. Execute first asks
 * IsAnyVolumeToBackup whether any configured agent has a recovery point newer than the last
 * archived one. If none is found, it raises a skipped event and queues nothing. Otherwise
 * CreateBackupRequest builds a BackupJobRequest, and the background job service is asked to start
 * it. The three services are set through properties and must be assigned before Execute runs, and
 * any exception is reported as a start-failed event, logged and rethrown.
 */
namespace Replay.Core.Implementation.Backup.Scheduling
{
    using System;

    using Replay.Core.Contracts.Backup;
    using Replay.Core.Contracts.Backup.Locations;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.Events.EventDefinitions.ScheduledArchives;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.Utilities;
    using Replay.Core.Implementation.Scheduling;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    /// <summary>
    /// The scheduled backup command.
    /// </summary>
    public class ScheduledBackupCommand : ICommand
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The configuration.
        /// </summary>
        private readonly ScheduledBackupJobConfiguration _configuration;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScheduledBackupCommand"/> class.
        /// </summary>
        /// <param name="configuration">
        /// The configuration.
        /// </param>
        public ScheduledBackupCommand(ScheduledBackupJobConfiguration configuration)
        {
            // Only the reference is stored, so the agent ids, location and last archived timestamp
            // are read from it when Execute runs.
            this._configuration = configuration;
        }

        /// <summary>
        /// Gets or sets the background job service.
        /// </summary>
        [ExternalDependency]
        public IBackgroundJobService BackgroundJobService { get; set; }

        /// <summary>
        /// Gets or sets the recovery points provider.
        /// </summary>
        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        /// <summary>
        /// Gets or sets the event generator.
        /// </summary>
        [ExternalDependency]
        public IEventGenerator EventGenerator { get; set; }

        /// <summary>
        /// The execute method.
        /// </summary>
        public void Execute()
        {
            try
            {
                // Checking before building the request keeps an empty run from being queued; with
                // an empty agent list the check returns false and this branch is taken.
                if (!this.IsAnyVolumeToBackup())
                {
                    this.EventGenerator.GenerateEvent<ScheduledBackupStartSkippedEvent, ScheduledArchiveStartFailedEventDetailsInfo>(
                        new ScheduledArchiveStartFailedEventDetailsInfo()
                        {
                            JobName = BackgroundJobType.ScheduledArchive.ToLocalizedString(), 
                            Reason = BackupLocalization.NoNewRecoveryPointsToBackup
                        });
                    return;
                }

                var request = this.CreateBackupRequest();
                this.BackgroundJobService.PushJobToStart(request);
            }
            catch (Exception ex)
            {
                this.EventGenerator.GenerateEvent<ScheduledBackupStartFailedEvent, ScheduledArchiveStartFailedEventDetailsInfo>(
                    new ScheduledArchiveStartFailedEventDetailsInfo()
                    {
                        JobName = BackgroundJobType.ScheduledArchive.ToLocalizedString(), 
                        Reason = BackupLocalization.SeeLogForDetails
                    });
                Logger.ErrorException(ex, "Unable to start scheduled backup job.");
                // A bare throw rethrows the same exception with its stack trace, so the caller
                // still sees the failure after the event and the log entry.
                throw;
            }
        }

        /// <summary>
        /// Create Backup Request
        /// </summary>
        /// <returns> created backup request</returns>
        private BackupJobRequest CreateBackupRequest()
        {
            var request = new BackupJobRequest
                                {
                                    AgentIds = this._configuration.AgentIds,
                                    Location = this._configuration.Location,
                                    IsSeedDrive = false,
                                    MaxSegmentSizeMB = -1,
                                    ScheduleConfigurationId = this._configuration.Id,
                                    BuildChain = this._configuration.BuildChain
                                };

            // A start date is set only for archive-recycling locations that already hold an
            // archived point; otherwise StartDate keeps whatever BackupJobRequest gives it.
            // Example: last archived at 10:00:00.000 gives StartDate 10:00:00.100, one step past
            // the point already archived.
            if (this._configuration.Location.RecycleAction == SegmentRecycleAction.Archive
                && this._configuration.LastArchivedRecoveryPointTimestamp != default(DateTime))
            {
                request.StartDate =
                    this._configuration.LastArchivedRecoveryPointTimestamp.AddMilliseconds(100);
            }

            // The window ends when the request is built, in UTC, the same clock as the
            // UtcCreateTimestamp values the check compares.
            request.EndDate = DateTime.UtcNow;

            return request;
        }

        /// <summary>
        /// Id any volume in the repository to backup
        /// </summary>
        /// <returns>any volume exists</returns>
        private bool IsAnyVolumeToBackup()
        {
            // With no archive watermark, MinValue makes every recovery point count as new.
            var startDate = DateTime.MinValue;

            if (this._configuration.Location.RecycleAction == SegmentRecycleAction.Archive
                && this._configuration.LastArchivedRecoveryPointTimestamp != default(DateTime))
            {
                startDate = this._configuration.LastArchivedRecoveryPointTimestamp;
            }

            // One provider query per agent, stopping at the first newer point, so agents after it
            // are not queried.
            foreach (var agentId in this._configuration.AgentIds)
            {
                var recoveryPoints = this.RecoveryPointsProvider.QueryRecoveryPoints(
                    agentId,
                    storageSnapshotsOnly: false,
                    updateCommonInfo: false);

                foreach (var recoveryPoint in recoveryPoints.Values)
                {
                    // Strictly greater, so a point stamped exactly at the last archived time
                    // counts as already archived. Example: watermark 10:00 with points at 09:30
                    // and 10:00 gives false; a point at 10:05 gives true.
                    if (recoveryPoint.UtcCreateTimestamp > startDate)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
