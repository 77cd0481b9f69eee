/*
 * Starts scheduled restore jobs from an archive location, one job per core found there. Execute
 * raises a started event, opens a disk layout helper for the location, and stops if the directory
 * is missing or the segment index check reports errors. It then picks the configured core, or
 * every distinct core in the segments, and collects that core's agents. If agents are listed in
 * the configuration, it narrows them to those and queues a RestoreJobRequest built by
 * CreateRestoreRequest. InitializeAgentNamesIfEmpty fills blank agent names from that core's
 * backup manifest, and any exception raises a start-failed event, is logged and rethrown.
 */
namespace Replay.Core.Implementation.Backup.Scheduling
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;

    using Replay.Core.Contracts;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Backup;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Backup.Checks;
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.Events.EventDefinitions.ScheduledArchives;
    using Replay.Core.Contracts.Replication;
    using Replay.Core.Contracts.Scheduling;
    using Replay.Core.Contracts.Utilities;
    using Replay.Core.Implementation.Backup.Checks;
    using Replay.Core.Implementation.Scheduling;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    /// <summary>
    /// The scheduled restore command.
    /// </summary>
    public class ScheduledRestoreCommand : ICommand
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The configuration.
        /// </summary>
        private readonly ScheduledRestoreJobConfiguration _configuration;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScheduledRestoreCommand"/> class.
        /// </summary>
        /// <param name="configuration">
        /// The configuration.
        /// </param>
        public ScheduledRestoreCommand(ScheduledRestoreJobConfiguration configuration)
        {
            this._configuration = configuration;
        }

        /// <summary>
        /// Gets or sets the background job service.
        /// </summary>
        [ExternalDependency]
        public IBackgroundJobService BackgroundJobService { get; set; }

        /// <summary>
        /// Gets or sets the event generator.
        /// </summary>
        [ExternalDependency]
        public IEventGenerator EventGenerator { get; set; }

        /// <summary>
        /// Gets or sets the disk layout helper factory.
        /// </summary>
        [ExternalDependency]
        public IDiskLayoutHelperFactory DiskLayoutHelperFactory { get; set; }

        /// <summary>
        /// Gets or sets the check backup job helper.
        /// </summary>
        [ExternalDependency]
        public ICheckBackupJobHelper CheckBackupJobHelper { get; set; }

        /// <summary>
        /// Gets or sets the backup helper.
        /// </summary>
        [ExternalDependency]
        public IBackupHelper BackupHelper { get; set; }

        /// <summary>
        /// Executes command functionality.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It is ok")]
        public void Execute()
        {
            try
            {
                var backgroundJobTypeLocalized = BackgroundJobType.ScheduledRestore.ToLocalizedString();
                // Raised before any check, so a run that fails validation still shows a started
                // event followed by the failed one.
                this.EventGenerator.GenerateEvent<ScheduledArchivesStartedEvent, ScheduledArchiveEventDetailsInfo>(
                    new ScheduledArchiveEventDetailsInfo(
                        backgroundJobTypeLocalized,
                        new[] { this._configuration.Id }));

                // One helper serves both the existence check and the core and agent enumeration
                // below.
                var diskLayoutHelper = this.DiskLayoutHelperFactory.Create(this._configuration.Location);

                // Create restore job request for every core
                var coreIds = new List<Guid>();

                // Check archive availability
                if (!diskLayoutHelper.IsDirectoryExists(this._configuration.Location.Path))
                {
                    var exceptionMessge = SafeFormatter.Format(
                            BackupLocalization.Culture,
                            BackupLocalization.BadRestoreLocationExceptionMessage,
                            this._configuration.Location.Path);
                    // Thrown inside the try, so it goes through the catch below: failed event, log
                    // entry, rethrow.
                    throw new InvalidBackupTargetException(exceptionMessge);
                }

                // Only the segment index is checked and the check cannot be cancelled; any
                // returned error aborts the run before a single job is queued.
                var checkBackupErrors = this.CheckBackupJobHelper.CheckBackup(
                    this._configuration.Location,
                    CheckBackupTargets.SegmentIndex,
                    CancellationToken.None);

                if (checkBackupErrors.Any())
                {
                    var exceptionMessge = SafeFormatter.Format(
                            BackupLocalization.Culture,
                            BackupLocalization.ErrorsDuringCheckingBackupLocation,
                            this.CheckBackupJobHelper.GetErrorMessage(checkBackupErrors));
                    throw new InvalidBackupTargetException(exceptionMessge);
                }

                // Guid.Empty means no core was chosen, so every core present in the archive is
                // restored.
                if (this._configuration.CoreId != default(Guid))
                {
                    coreIds.Add(this._configuration.CoreId);
                }
                else
                {
                    // Segments hold cores as children; Distinct keeps a core found in several
                    // segments once. Example: segment 1 holds cores X and Y and segment 2 holds X,
                    // giving X and Y.
                    coreIds.AddRange(
                        diskLayoutHelper.Segments.SelectMany(x => x.Children.Value).Select(x => x.Id).Distinct());
                }

                // Jobs are pushed one core at a time; if a later core fails, jobs already pushed
                // for earlier cores stay queued when the exception is rethrown.
                foreach (var coreId in coreIds)
                {
                    // This collects the core's agents from every segment, and Distinct keeps
                    // each agent id once.
                    var allSegmentsAgents =
                        diskLayoutHelper.Segments.SelectMany(x => x.Children.Value)
                            .Where(x => x.Id == coreId)
                            .SelectMany(x => x.Children.Value)
                            .Select(x => x.Id)
                            .Distinct()
                            .ToArray();

                    // An empty agent list means all agents of the core; otherwise only agents both
                    // in the archive and in the list are kept. Example: archive agents A, B, C
                    // with configured B, D give just B; with only D configured, the request is
                    // built with no agents.
                    var agentsToRestore = !this._configuration.AgentIds.Any()
                                              ? allSegmentsAgents
                                              : allSegmentsAgents.Intersect(this._configuration.AgentIds);

                    var request = this.CreateRestoreRequest(coreId, agentsToRestore);
                    this.BackgroundJobService.PushJobToStart(request);
                }
            }
            catch (Exception ex)
            {
                // Raises the same start-failed event type as the scheduled backup command, naming
                // the restore job; the details go only to the log.
                this.EventGenerator.GenerateEvent<ScheduledBackupStartFailedEvent, ScheduledArchiveStartFailedEventDetailsInfo>(
                    new ScheduledArchiveStartFailedEventDetailsInfo()
                    {
                        JobName = 
                            BackgroundJobType.ScheduledRestore.ToLocalizedString(), 
                            Reason = BackupLocalization.SeeLogForDetails
                    });
                Logger.ErrorException(ex, "Unable to start scheduled restore job.");
                // Rethrows the original exception with its stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// Creates the restore request.
        /// </summary>
        /// <param name="coreId">The core id.</param>
        /// <param name="agentIds">The agent ids.</param>
        private BackgroundJobRequest CreateRestoreRequest(Guid coreId, IEnumerable<Guid> agentIds)
        {
            // agentIds may be a lazy Intersect result; it is enumerated here for the id list and
            // again by GetAgentsRepositoriesForRestore, which also receives the configured default
            // repository id.
            var request = new RestoreJobRequest()
            {
                AgentIds = new AgentIdsCollection(agentIds.ToList()),
                Location = this._configuration.Location,
                IsSeedDrive = false,
                CoreId = coreId,
                AgentsRepositoriesForRestore = this.BackupHelper.GetAgentsRepositoriesForRestore(
                    agentIds,
                    _configuration.DefaultRepositoryId)
            };

            // Runs after the request exists because it walks the repository entries just created
            // on it.
            this.InitializeAgentNamesIfEmpty(request, coreId);

            return request;
        }

        /// <summary>
        /// Initializes the agent names if empty.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="coreId">The core id.</param>
        private void InitializeAgentNamesIfEmpty(RestoreJobRequest request, Guid coreId)
        {
            // The manifest is read lazily, at most once per call, and only if some entry has an
            // empty name.
            BackupAgentCollection agents = null;
            var agentsToProcess = request.AgentsRepositoriesForRestore.Where(
                agent => string.IsNullOrEmpty(agent.AgentName));

            foreach (var agentRepository in agentsToProcess)
            {
                if (agents == null)
                {
                    agents = this.BackupHelper.GetBackupManifest(this._configuration.Location, coreId).Agents;
                }

                // Manifest agent ids are strings, so the Guid is turned to text and compared
                // ignoring case; First throws if no manifest agent matches, which ends the run
                // through Execute's catch.
                agentRepository.AgentName =
                    agents.First(
                        agent =>
                        agent.Id.Equals(
                            agentRepository.AgentId.ToString(),
                            StringComparison.OrdinalIgnoreCase)).DisplayName;
            }
        }
    }
}
