/*
 * Runs registered nightly jobs once a day, inside a two-hour window after a configured start time.
 * It also reads and writes each job's global and per-agent enabled flags. RegisterNightlyJob wraps
 * each descriptor in a NightlyJobAction and adds it to a concurrent list that every other member
 * reads from. Each descriptor supplies getter and setter delegates for NightlySettings, keyed by
 * job id and agent id, where Guid.Empty means the global entry. Initialize starts a long-running
 * polling loop that calls ProcessJobs when the window is reached; ProcessJobs starts eligible jobs
 * in priority order and waits for them. Each run has a transaction id and a linked cancellation
 * source, which GetNightlyJobsStatus and CancelNightlyJobs read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Exceptions;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Logging;
using Replay.ServiceHost.Implementation.Services;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.NightlyJobs;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Services;
using WCFClientBase;

namespace Replay.Core.Implementation.NightlyJobs
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Appeared after migration to latest CA")]
    public class NightlyJobsService : ConfigurableService<NightlyJobsConfiguration>, INightlyJobsService
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Pause between scheduler checks, so a run can begin up to this long after the window
        /// opens, plus any time spent waiting for repository maintenance.
        /// </summary>
        private static readonly TimeSpan SchedulerWaitInterval = TimeSpan.FromSeconds(35);
        private const string NightlyJobsConfigurationName = "nightlyJobs";
        private readonly IBackgroundJobsOrganizer _backgroundJobsOrganizer;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IEventGenerator _eventGenerator;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IRepositoriesMaintenanceManager _repositoriesMaintenanceManager;
        /// <summary>
        /// Ends the scheduler loop at shutdown and is linked into each run's token source.
        /// </summary>
        private CancellationToken _shutdownCancellationToken;
        private ConcurrentList<NightlyJobAction> _registeredNightlyJobs = new ConcurrentList<NightlyJobAction>();
        /// <summary>
        /// Replaced at the start of every ProcessJobs run and null until the first one, which is
        /// why CancelNightlyJobs checks it.
        /// </summary>
        private CancellationTokenSource _jobsCancellationTokenSource;
        private bool _disposed;
        /// <summary>
        /// Set for the duration of a run and reset to Guid.Empty when it finishes, so
        /// GetNightlyJobsStatus reports Guid.Empty while idle.
        /// </summary>
        private Guid _transactionId;

        public NightlyJobsService(IConfigurationService configurationService, IBackgroundJobsOrganizer backgroundJobsOrganizer, IAgentsProvider agentsProvider, IAgentsServiceEventsProvider agentsServiceEventsProvider, IEventGenerator eventGenerator, IWhiteLabelingService whiteLabelingService, IServicesContainer servicesContainer, IRepositoriesMaintenanceManager repositoriesMaintenanceManager)
            : base(configurationService, NightlyJobsConfigurationName, hasGlobalConfiguration: true)
        {
            _backgroundJobsOrganizer = backgroundJobsOrganizer;
            _agentsProvider = agentsProvider;
            _eventGenerator = eventGenerator;
            _whiteLabelingService = whiteLabelingService;

            // Lets agents added later be switched on automatically for per-agent jobs that are
            // already enabled globally.
            agentsServiceEventsProvider.AgentAdded += OnAgentAdded;
            _eventGenerator = eventGenerator;
            _shutdownCancellationToken = servicesContainer.ShutdownCancellationToken;
            _repositoriesMaintenanceManager = repositoriesMaintenanceManager;
        }

        public event EventHandler<EventArgs> NightlyJobsStarted;

        public event EventHandler<EventArgs> NightlyJobsCompleted;

        public override void Initialize()
        {
            base.Initialize();
            // The scheduler loop gets its own long-running thread and is not awaited; its
            // exceptions, including the cancellation rethrown at shutdown, go to IgnoreExceptions.
            Task.Factory.StartNew(NightlyJobsStarter, TaskCreationOptions.LongRunning).IgnoreExceptions();
        }

        public virtual void RegisterNightlyJob(NightlyJobDescriptor jobDescriptor)
        {
            // Unknown is rejected as an id; a descriptor with an empty Ids collection passes this
            // check.
            if (jobDescriptor.Ids.Any(x => x == NightlyJobId.Unknown))
            {
                var exception = new ArgumentException(NightlyJobsLocalization.NightlyJobIdCannotBeUnknown);
                _logger.ErrorException(exception, "Failed to register nightly job with unknown ID.");
                throw exception;
            }

            if (jobDescriptor.NightlyJobMethod == null)
            {
                var exception = new ArgumentException(NightlyJobsLocalization.NightlyJobMustHaveAnActionAssociatedWithIt);
                _logger.ErrorException(exception, "Failed to register nightly job with IDs '{0}' having an empty execution method.", string.Join(", ", jobDescriptor.Ids));
                throw exception;
            }

            // A new registration replaces the first existing action sharing any id. Example:
            // registered {A,B}, new {B,C}: the {A,B} action is removed and {B,C} is added, so A is
            // no longer registered.
            var existingAction = _registeredNightlyJobs.FirstOrDefault(x => x.JobDescriptor.Ids.Intersect(jobDescriptor.Ids).Any());
            if (existingAction != null)
            {
                _registeredNightlyJobs.Remove(existingAction);
            }

            _registeredNightlyJobs.Add(new NightlyJobAction(_backgroundJobsOrganizer, jobDescriptor));
        }

        /// <summary>
        /// Only the source of the latest run is cancelled. Before the first run this does nothing,
        /// and a later run is unaffected because it creates a new source.
        /// </summary>
        public void CancelNightlyJobs()
        {
            if (_jobsCancellationTokenSource != null)
            {
                _jobsCancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Starts from the stored configuration, then adds one entry per id of every registered
        /// descriptor. A descriptor with ids {A,B} yields two entries. Global state is read with
        /// Guid.Empty; per-agent entries come from AgentsSelector only when HasAgentsSettings is
        /// set. ProcessJobs and SaveConfiguration both depend on this full form.
        /// </summary>
        public NightlyJobsSettings GetNightlyJobsSettings()
        {
            var settings = NightlyJobsHelper.ToSettings(ReadConfiguration());

            // ToArray takes a snapshot, so registrations made during enumeration do not disturb
            // the loop.
            var jobs = _registeredNightlyJobs.Select(x => x.JobDescriptor).ToArray();
            foreach (var jobDescriptor in jobs)
            {
                foreach (var nightlyJobId in jobDescriptor.Ids)
                {
                    var job = new NightlyJobSettings
                    {
                        Id = nightlyJobId,
                        HasAgentsSettings = jobDescriptor.HasAgentsSettings,
                        IsEnabled = jobDescriptor.ConfigurationGetter.Invoke(nightlyJobId, Guid.Empty).IsNightlyJobEnabled
                    };

                    if (jobDescriptor.HasAgentsSettings)
                    {
                        job.Agents.AddRange(
                            jobDescriptor.AgentsSelector.Invoke(nightlyJobId).Select(agentId => new AgentNightlyJobSetting
                            {
                                AgentId = agentId,
                                IsEnabled = jobDescriptor.ConfigurationGetter.Invoke(nightlyJobId, agentId).IsNightlyJobEnabled
                            }));
                    }

                    settings.Jobs.Add(job);
                }
            }
            return settings;
        }

        /// <summary>
        /// Same global flags as GetNightlyJobsSettings, but it never calls AgentsSelector and fills
        /// no agent entries or HasAgentsSettings.
        /// </summary>
        public NightlyJobsSettings GetNightlyJobsSettingsLight()
        {
            var settings = NightlyJobsHelper.ToSettings(ReadConfiguration());
            var jobs = _registeredNightlyJobs.Select(x => x.JobDescriptor).ToArray();
            foreach (var jobDescriptor in jobs)
            {
                foreach (var nightlyJobId in jobDescriptor.Ids)
                {
                    var job = new NightlyJobSettings
                    {
                        Id = nightlyJobId,
                        IsEnabled = jobDescriptor.ConfigurationGetter.Invoke(nightlyJobId, Guid.Empty).IsNightlyJobEnabled
                    };

                    settings.Jobs.Add(job);
                }
            }
            return settings;
        }

        /// <summary>
        /// Each flag is read, modified and written back through the descriptor, so the other
        /// NightlySettings fields keep their values. Every job id in the input must belong to a
        /// registered descriptor. Otherwise the dictionary lookup throws partway through: earlier
        /// jobs stay written, and no configuration is saved and no event is raised.
        /// </summary>
        public virtual void SetNightlyJobsSettings(NightlyJobsSettings nightlyJobsSettings)
        {
            var jobsByIds = new Dictionary<NightlyJobId, NightlyJobDescriptor>();

            foreach (var descriptor in _registeredNightlyJobs.Select(x => x.JobDescriptor))
            {
                foreach (var jobId in descriptor.Ids)
                {
                    // Indexes descriptors by each of their ids so every incoming entry resolves
                    // with one lookup.
                    jobsByIds[jobId] = descriptor;
                }
            }

            foreach (var job in nightlyJobsSettings.Jobs)
            {
                var id = job.Id;
                var descriptor = jobsByIds[id];

                var setting = descriptor.ConfigurationGetter.Invoke(id, Guid.Empty);
                setting.IsNightlyJobEnabled = job.IsEnabled;
                descriptor.ConfigurationSetter.Invoke(id, Guid.Empty, setting);

                foreach (var subJob in job.Agents)
                {
                    var subSetting = descriptor.ConfigurationGetter.Invoke(id, subJob.AgentId);
                    subSetting.IsNightlyJobEnabled = subJob.IsEnabled;
                    descriptor.ConfigurationSetter.Invoke(id, subJob.AgentId, subSetting);
                }
            }

            // Stored configuration is written only after all descriptor setters have succeeded.
            WriteConfiguration(NightlyJobsHelper.ToConfiguration(nightlyJobsSettings));

            _eventGenerator.GenerateEvent<NightlyJobsSettingsUpdatedEvent, EventDetailsInfo>(new EventDetailsInfo());
        }

        /// <summary>
        /// A descriptor applies to the agent if the selector of any of its ids lists that agent.
        /// All of its ids are then reported for the agent, including ids whose selector does not
        /// list it.
        /// </summary>
        public NightlyJobSettingsStateCollection GetAgentNightlyJobs(Guid agentId)
        {
            var result = new NightlyJobSettingsStateCollection();
            var descriptors = _registeredNightlyJobs.Select(x => x.JobDescriptor).ToArray();
            foreach (var descriptor in descriptors)
            {
                var agentsIds = descriptor.Ids.SelectMany(id => descriptor.AgentsSelector.Invoke(id)).Distinct().ToArray();
                if (agentsIds.Contains(agentId))
                {
                    foreach (var jobId in descriptor.Ids)
                    {
                        var state = new NightlyJobSettingsState
                        {
                            NightlyJobId = jobId,
                            IsEnabled = descriptor.ConfigurationGetter.Invoke(jobId, agentId).IsNightlyJobEnabled,
                            HasSettings = descriptor.HasAdditionalAgentSettings
                        };

                        result.Add(state);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// For each descriptor that applies to the agent, the agent flag becomes true exactly for
        /// ids in enabledJobIds, so ids left out are disabled. The global flag is then kept
        /// consistent. Example with agents X and Y and global off: enabling on X turns global on.
        /// Later disabling on X while Y is off turns global off again.
        /// </summary>
        public virtual void SetAgentNightlyJobs(Guid agentId, NightlyJobIdCollection enabledJobIds)
        {
            var hasChanges = false;

            var descriptors = _registeredNightlyJobs.Select(x => x.JobDescriptor).ToArray();
            foreach (var descriptor in descriptors)
            {
                var agentsIds = descriptor.Ids.SelectMany(id => descriptor.AgentsSelector.Invoke(id)).Distinct().ToArray();
                if (!agentsIds.Contains(agentId))
                {
                    continue;
                }

                foreach (var nightlyJobId in descriptor.Ids)
                {
                    var globalSettings = descriptor.ConfigurationGetter.Invoke(nightlyJobId, Guid.Empty);
                    // The agent setting is written before the checks below, so the all-disabled
                    // test already sees the new value.
                    var localSettings = descriptor.ConfigurationGetter.Invoke(nightlyJobId, agentId);
                    localSettings.IsNightlyJobEnabled = enabledJobIds.Contains(nightlyJobId);
                    descriptor.ConfigurationSetter.Invoke(nightlyJobId, agentId, localSettings);
                    if (!globalSettings.IsNightlyJobEnabled && localSettings.IsNightlyJobEnabled)
                    {
                        globalSettings.IsNightlyJobEnabled = true;
                        descriptor.ConfigurationSetter.Invoke(nightlyJobId, Guid.Empty, globalSettings);
                    }
                    else if (agentsIds.Select(x => descriptor.ConfigurationGetter.Invoke(nightlyJobId, x)).Where(x => x != null).All(x => !x.IsNightlyJobEnabled))
                    {
                        globalSettings.IsNightlyJobEnabled = false;
                        descriptor.ConfigurationSetter.Invoke(nightlyJobId, Guid.Empty, globalSettings);
                    }
                }
                // Counts as a change whenever the descriptor applies to the agent, even if no flag
                // actually changed value.
                hasChanges = true;
            }

            if (hasChanges)
            {
                _eventGenerator.GenerateEvent<NightlyJobsSettingsUpdatedEvent, EventDetailsInfo>(new EventDetailsInfo { AgentIds = new AgentIdsCollection { agentId } });
            }
        }

        public NightlyJobsStatus GetNightlyJobsStatus()
        {
            return new NightlyJobsStatus
            {
                TransactionId = _transactionId
            };
        }

        /// <summary>
        /// First throws InvalidOperationException when no registered descriptor has this id.
        /// </summary>
        public NightlySettings GetJobConfiguration(NightlyJobId jobId, Guid agentId)
        {
            return _registeredNightlyJobs.First(x => x.JobDescriptor.Ids.Contains(jobId)).JobDescriptor.ConfigurationGetter.Invoke(jobId, agentId);
        }

        /// <summary>
        /// If the setter throws, or the id is not registered, a failure event is raised before the
        /// exception is rethrown. It names the core product for Guid.Empty and the agent's display
        /// name otherwise, and it is tagged with the agent id only for a real agent.
        /// </summary>
        public void SetJobConfiguration(NightlyJobId jobId, Guid agentId, NightlySettings settings)
        {
            try
            {
                _registeredNightlyJobs.First(x => x.JobDescriptor.Ids.Contains(jobId)).JobDescriptor.ConfigurationSetter.Invoke(jobId, agentId, settings);
            }
            catch (Exception ex)
            {
                string agentName = agentId == default(Guid) ? _whiteLabelingService.WhiteLabelingInfo.CoreProductName : _agentsProvider.AllKnownAgents[agentId].DisplayName;
                var detailsInfo = new NightlyJobConfigurationSetupDetailsInfo(jobId.ToLocalizedString(), agentName) { ErrorDetails = new ServerError(ex) };
                if (agentId != default(Guid))
                {
                    detailsInfo.AgentIds = new AgentIdsCollection { agentId };
                }

                _eventGenerator.GenerateEvent<NightlyJobConfigurationSetupFailedEvent, NightlyJobConfigurationSetupDetailsInfo>(detailsInfo);

                throw;
            }
        }

        /// <summary>
        /// Saves the full form, with per-agent entries, so a restore can rebuild agent flags.
        /// </summary>
        public override void SaveConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            NightlyJobsSettings settings = GetNightlyJobsSettings();
            servicesConfigurationBackupContainer.WriteConfiguration(settings);
        }

        public override void RestoreConfiguration(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            // With no container, empty settings are applied: descriptors are left untouched, while
            // the configuration is written and the update event is raised.
            if (servicesConfigurationBackupContainer == null)
            {
                SetNightlyJobsSettings(new NightlyJobsSettings());
            }
            else
            {
                NightlyJobsSettings settings = servicesConfigurationBackupContainer.ReadConfiguration<NightlyJobsSettings>();
                settings.Jobs.ForEach(x =>
                {
                    // Drops entries for agents that are no longer known, so the restore writes
                    // settings only for existing agents.
                    var filteredAgents = x.Agents.Where(y => _agentsProvider.AllKnownAgents.Values.Any(z => z.Id.Equals(y.AgentId))).ToList();
                    x.Agents.Clear();
                    x.Agents.AddRange(filteredAgents);
                });
                SetNightlyJobsSettings(settings);
            }
        }

        /// <summary>
        /// Running jobs are cancelled before their token source and the job list are disposed.
        /// Repeated calls return early once a disposing call has completed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
               return;
            }

            if (disposing)
            {
                CancelNightlyJobs();

                if (_jobsCancellationTokenSource != null)
                {
                    _jobsCancellationTokenSource.Dispose();
                }

                if (_registeredNightlyJobs != null)
                {
                    _registeredNightlyJobs.Dispose();
                    _registeredNightlyJobs = null;
                }

                _disposed = true;
            }

            base.Dispose(disposing);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all")]
        private void NightlyJobsStarter()
        {
            // A run may start only within this long after StartTime on the same UTC day.
            var jobsDeviationInterval = TimeSpan.FromHours(2);
            var lastStartTime = DateTime.MinValue;

            while (true)
            {
                try
                {
                    // Blocks while repository maintenance is in progress, so a run never starts
                    // during it. It then sleeps for the interval unless shutdown wakes it early.
                    _repositoriesMaintenanceManager.WaitForMaintenanceOfAllRepositoriesFinished();
                    _shutdownCancellationToken.WaitHandle.WaitOne(SchedulerWaitInterval);
                    _shutdownCancellationToken.ThrowIfCancellationRequested();

                    var startTime = CurrentConfiguration.StartTime.TimeOfDay;
                    var now = DateTime.UtcNow;
                    // StartTime's time of day is compared with the UTC clock. Example: start
                    // 01:00, now 02:30 gives a delta of 1:30, inside the window. Start 23:00, now
                    // 00:30 gives -22:30, which is skipped, so the window never wraps past
                    // midnight.
                    var delta = now.TimeOfDay.Subtract(CurrentConfiguration.StartTime.TimeOfDay);

                    // If delta < 0 then we haven't reached the start time yet
                    if (delta < TimeSpan.Zero || delta > jobsDeviationInterval || lastStartTime >= now.Date.Add(startTime))
                    {
                        continue;
                    }
                    // Recording the actual start means lastStartTime is at or after today's start,
                    // which blocks any more runs today; tomorrow's date plus StartTime exceeds it
                    // again. The value lives only as long as this loop.
                    lastStartTime = now;

                    // Start working thread and wait for it
                    var jobs = Task.Factory.StartNew(ProcessJobs, _shutdownCancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    // Waiting keeps runs from overlapping. On shutdown the wait throws
                    // OperationCanceledException, which is logged and rethrown below, ending the
                    // loop.
                    jobs.Wait(_shutdownCancellationToken);
                }
                catch (OperationCanceledException ex)
                {
                    _logger.WarnException(ex, "Nightly job starter thread has been canceled");
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the loop keeps polling.
                    _logger.ErrorException(ex, "Nightly jobs starter has thrown an exception");
                }
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "it is ok")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
        private void ProcessJobs()
        {
            _transactionId = Guid.NewGuid();
            // Linked to the shutdown token, so either shutdown or CancelNightlyJobs stops the run.
            _jobsCancellationTokenSource = CancellationTokenExtensions.CreateLinkedSource(_shutdownCancellationToken);

            var tasks = new List<Task>();
            _logger.Debug("Starting nightly jobs with transaction id {0}.", _transactionId);
            OnNightlyJobStarted();
            try
            {
                // Ascending RunPriority sets the order in which jobs are started; lower values
                // start first.
                var prioritizedNightlyJobs = _registeredNightlyJobs.OrderBy(x => x.JobDescriptor.RunPriority).ToArray();
                // A single settings snapshot serves the whole run.
                var settings = GetNightlyJobsSettings();

                foreach (var nightlyJob in prioritizedNightlyJobs)
                {
                    _jobsCancellationTokenSource.Token.ThrowIfCancellationRequested();

                    try
                    {
                        // Collects enabled agent entries across all of this job's ids, keeping
                        // only agents currently listed whose repository is Mounted. There is no
                        // Distinct, so an agent enabled under two ids appears twice.
                        var agentIds = settings.Jobs
                            .Where(x => nightlyJob.JobDescriptor.Ids.Contains(x.Id))
                            .SelectMany(x => x.Agents)
                            .Where(x => x.IsEnabled)
                            .Select(x => x.AgentId)
                            .Where(x =>
                            {
                                var agent = _agentsProvider.AllAgents.ContainsKey(x) ? _agentsProvider.AllAgents[x] : null;
                                if (agent == null)
                                {
                                    return false;
                                }

                                var repository = agent.Repository;
                                if (repository == null)
                                {
                                    return false;
                                }

                                return repository.Status == RepositoryStatus.Mounted;
                            })
                            .ToList();

                        // A per-agent job with no eligible agent is skipped. A job without agent
                        // settings runs with an empty list.
                        if (nightlyJob.JobDescriptor.HasAgentsSettings && !agentIds.Any())
                        {
                            continue;
                        }

                        // A job is started only if at least one of its ids is globally enabled.
                        if (!nightlyJob.JobDescriptor.Ids.Any(x => nightlyJob.JobDescriptor.ConfigurationGetter.Invoke(x, Guid.Empty).IsNightlyJobEnabled))
                        {
                            continue;
                        }
                        tasks.Add(nightlyJob.Start(new AgentIdsCollection(agentIds), _jobsCancellationTokenSource.Token, _transactionId));
                    }
                    catch (Exception ex)
                    {
                        // A failure to start one job is logged at debug level and the remaining
                        // jobs still start.
                        _logger.DebugException(ex, "error during nightly job {0} starting", string.Join(", ", nightlyJob.JobDescriptor.Ids));
                    }
                }

                // Cancellation ends the wait with OperationCanceledException, which the outer
                // catch logs.
                Task.WaitAll(tasks.ToArray(), _jobsCancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                // Flatten looks inside aggregated exceptions so that cancellation gets its own
                // message.
                var message = ex.Flatten().Any(e => e is OperationCanceledException) ? "Nightly jobs are canceled." : "Error executing nightly jobs.";
                _logger.ErrorException(ex, message);
            }
            finally
            {
                // Runs after success, failure or cancellation alike, so the completed event always
                // follows the started event.
                OnNightlyJobsCompleted();

                _logger.Debug("Finished nightly jobs with transaction id {0}.", _transactionId);
                _transactionId = Guid.Empty;
            }
        }

        /// <summary>
        /// Nothing to apply here, because NightlyJobsStarter reads CurrentConfiguration on every
        /// pass and a new StartTime takes effect at the next check.
        /// </summary>
        protected override void ApplyConfiguration(NightlyJobsConfiguration oldConfiguration, NightlyJobsConfiguration newConfiguration)
        {
        }

        /// <summary>
        /// Only jobs with agent settings are considered, and only ids that are globally enabled and
        /// whose selector lists the new agent. That agent's flag is set to true for those ids.
        /// </summary>
        private void OnAgentAdded(object sender, AgentEventArgs e)
        {
            var nightlyJobDescriptors = _registeredNightlyJobs.Select(x => x.JobDescriptor).ToArray();
            foreach (var nightlyJob in nightlyJobDescriptors)
            {
                if (!nightlyJob.HasAgentsSettings)
                {
                    continue;
                }
                foreach (var jobId in nightlyJob.Ids)
                {
                    var nightlySettings = nightlyJob.ConfigurationGetter.Invoke(jobId, Guid.Empty);
                    if (nightlySettings.IsNightlyJobEnabled)
                    {
                        var agentsIds = nightlyJob.AgentsSelector.Invoke(jobId).ToArray();
                        if (agentsIds.Contains(e.Agent.Id))
                        {
                            var agentSetting = nightlyJob.ConfigurationGetter.Invoke(jobId, e.Agent.Id);
                            agentSetting.IsNightlyJobEnabled = true;
                            nightlyJob.ConfigurationSetter.Invoke(jobId, e.Agent.Id, agentSetting);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handlers run synchronously on the job thread before any job starts, so a slow handler
        /// delays the run.
        /// </summary>
        private void OnNightlyJobStarted()
        {
            if (NightlyJobsStarted != null)
            {
                NightlyJobsStarted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raised from ProcessJobs' finally block, before the transaction id is reset, so handlers
        /// still see the id through GetNightlyJobsStatus.
        /// </summary>
        private void OnNightlyJobsCompleted()
        {
            if (NightlyJobsCompleted != null)
            {
                NightlyJobsCompleted(this, EventArgs.Empty);
            }
        }
    }
}
