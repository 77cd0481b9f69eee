/*
 * Coordinates rollup of agent recovery points: it registers a nightly job that starts one
 * background rollup job per eligible agent, lets a single agent be rolled up on demand, and
 * validates retention policy configuration. The forced path and the nightly path both check agents
 * against active migration jobs and replication suitability, then push a RollupJobRequest to the
 * background job service. That request carries an upper bound time taken from the agent's
 * replication settings. Configuration is read and written through the base class. The nightly
 * settings delegates send Guid.Empty to the service-wide configuration and any other id to that
 * agent's retention policy.
 */
namespace Replay.Core.Implementation.Rollup
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using Replay.Common.Implementation.Utilities;
    using Replay.Common.WhiteLabeling.Contracts;
    using Replay.Core.Contracts;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Agents.Configuration;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Configuring;
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.Events.EventDefinitions.Rollup;
    using Replay.Core.Contracts.NightlyJobs;
    using Replay.Core.Contracts.Replication;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.Reporting;
    using Replay.Core.Contracts.Repositories.Exceptions;
    using Replay.Core.Contracts.Rollup;
    using Replay.Core.Implementation.Configuring;
    using Replay.Core.Implementation.Repositories.Jobs;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Contracts.Services;
    using Replay.ServiceHost.Implementation.Services;

    /// <summary>
    /// Provides an easy interface to start rollup for a specific (or all) agents. Rollup is the process of cleaning up the
    /// Recovery Points produced by agents.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It is ok")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "No sense to override the base class Dispose.")]
    public class RollupService : AgentsConfigurableService<RollupServiceConfiguration, AgentRetentionPolicy>, IRollupService
    {
        /// <summary>
        /// Minimum value that RP policy quantity can take.
        /// </summary>
        public const int MinPolicyQuantity = 1;

        /// <summary>
        /// Maximal value that RP policy quantity can take.
        /// </summary>
        public const int MaxPolicyQuantity = 99;

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger(); 
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly INightlyJobsService _nightlyJobsService;
        /// <summary>
        /// The same provider is also passed to the base constructor. ValidateRetentionPolicy reads
        /// AllAgents through this field, while the nightly paths read AllKnownAgents through the
        /// base AgentsProvider property.
        /// </summary>
        private readonly IAgentsProvider _agentsProvider;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IWhiteLabelingService _whiteLabelingService;
        private readonly IEventGenerator _eventGenerator;

        /// <summary>
        /// Initializes a new instance of the <see cref="RollupService"/> class.
        /// </summary>
        /// <param name="configurationService">
        /// The configuration service.
        /// </param>
        /// <param name="backgroundJobService">
        /// The background job service.
        /// </param>
        /// <param name="nightlyJobsService">
        /// The service to schedule nightly rollups
        /// </param>
        /// <param name="agentsProvider">
        /// The agents provider.
        /// </param>
        /// <param name="recoveryPointsProvider">
        /// The Recovery Points provider.
        /// </param>
        /// <param name="eventGenerator">
        /// The event generator.
        /// </param>
        /// <param name="whiteLabelingService">
        /// The white labeling service.
        /// </param>
        public RollupService(
            IConfigurationService configurationService,
            IBackgroundJobService backgroundJobService,
            INightlyJobsService nightlyJobsService,
            IAgentsProvider agentsProvider,
            IRecoveryPointsProvider recoveryPointsProvider,
            IEventGenerator eventGenerator,
            IWhiteLabelingService whiteLabelingService)
            : base(agentsProvider, configurationService, "RollupService", true)
        {
            _backgroundJobService = backgroundJobService;
            _nightlyJobsService = nightlyJobsService;
            _agentsProvider = agentsProvider;
            _recoveryPointsProvider = recoveryPointsProvider;
            _whiteLabelingService = whiteLabelingService;
            _eventGenerator = eventGenerator;
        }

        public override void Initialize()
        {
            base.Initialize();

            // The id selector builds its list from every known agent except the
            // ExchangeMailboxRestore, VSphere and VSphereMailboxRestore types. The getter and
            // setter delegates let the nightly job service read and write rollup settings per
            // agent or service-wide. The array names the AgentsRetentionPoliciesEnforcement job
            // id, and the three flags are passed as they stand.
            _nightlyJobsService.RegisterNightlyJob(
                new NightlyJobDescriptor(
                    StartRollupAsNightlyJob,
                    nightlyJobId => AgentsProvider.AllKnownAgents.Values
                        .Where(agent => agent.AgentType != AgentType.ExchangeMailboxRestore &&
                                        agent.AgentType != AgentType.VSphere &&
                                        agent.AgentType != AgentType.VSphereMailboxRestore)
                        .Select(agent => agent.Id)
                        .ToList(),
                    RollupNightlyJobSettingsGetter,
                    RollupNightlyJobSettingsSetter,
                    NightlyJobPriority.Optional,
                    new[] { NightlyJobId.AgentsRetentionPoliciesEnforcement },
                    true,
                    true,
                    true));
        }

        public Guid ForceRollup(IAgent agent)
        {
            // HasRecoveryPoints runs first and throws ArgumentNullException for a null agent, so a
            // null never reaches GetInfo below. The later checks run only for agents that have
            // recovery points.
            if (!HasRecoveryPoints(agent))
            {
                throw new InvalidOperationException(RollupLocalization.ForcedRollupFailedAgentWithoutCompleteRecoveryPoints);
            }

            if (!agent.GetInfo().IsSuitableForRollup)
            {
                throw new InvalidOperationException(RollupLocalization.ForcedRollupFailedReplicatedAgentWithOldMode);
            }
            
            string errorMessage;

            // An agent listed in any active migration job is refused here, and the localized
            // message from CheckActiveMigrationJobs becomes the exception text.
            if (!CheckActiveMigrationJobs(agent.Id, out errorMessage))
            {
                throw new InvalidOperationException(errorMessage);
            }

            // A forced rollup carries no NightlyJobTransactionId. The upper bound is the earliest
            // last-replicated timestamp over the agent's replication targets, or default(DateTime)
            // when it has none.
            var rollupJobRequest = new RollupJobRequest { AgentIds = new AgentIdsCollection { agent.Id }, AgentRollupUpperBoundTime = GetLastSuccessfullAgentReplicationTimeStamp(agent)};

            // The caller gets back the id of the pushed background job, not a result of the rollup
            // itself.
            return _backgroundJobService.PushJobToStart(rollupJobRequest).Id;
        }

        /// <summary>
        /// Returns granularity intervals list on which RollupService intends to base its decisions about which Recovery Points can be removed
        /// </summary>
        /// <param name="getGranularityIntervalsRequest">
        /// Request holding the newest Recovery Point timestamp and the retention policy.
        /// </param>
        /// <returns>
        /// Collection of granularity intervals (from/to timestamps).
        /// </returns>
        public GranularityIntervalsCollection GetGranularityIntervals(GetGranularityIntervalsRequest getGranularityIntervalsRequest)
        {
            var timelineHelper = new RecoveryPointsTimelineHelper();

            var granularityIntervalsCollection = new GranularityIntervalsCollection();

            // The helper computes the intervals from the newest recovery point timestamp and the
            // policy. They are copied in order into the collection, which is empty if the helper
            // returns none.
            var granularityIntervals = timelineHelper.GetGranularityIntervals(getGranularityIntervalsRequest.NewestRecoveryPointTimestamp, getGranularityIntervalsRequest.RetentionPolicy);

            foreach (var granularityInterval in granularityIntervals)
            {
                granularityIntervalsCollection.Add(granularityInterval);
            }

            return granularityIntervalsCollection;
        }

        /// <summary>
        /// Returns how many rollups MAY be running at a time.
        /// </summary>
        /// <returns>The maximal number of concurrent rollup jobs.</returns>
        public uint GetNumberOfSimultaneousRollups()
        {
            // The background job service must also implement
            // IConfigurableService<BackgroundJobServiceConfiguration>, or this cast throws
            // InvalidCastException.
            var backgroundJobServiceConfiguration = ((IConfigurableService<BackgroundJobServiceConfiguration>)_backgroundJobService).ReadConfiguration();
            // SingleOrDefault throws InvalidOperationException if more than one Rollup entry
            // exists in the background job settings.
            var rollupSettings = backgroundJobServiceConfiguration.BackgroundJobSettings.SingleOrDefault(jobSetting => jobSetting.JobType == BackgroundJobType.Rollup);

            // With no Rollup entry configured, uint.MaxValue is reported, so this method sets no
            // practical limit in that case.
            return rollupSettings != null ? rollupSettings.MaxConcurrentJobs : uint.MaxValue;
        }

        /// <summary>
        /// Validates Rollup Policy relocation scope
        /// </summary>
        /// <param name="agentId">
        /// The ID of the agent.
        /// </param>
        /// <param name="config">
        /// Policy configuration object.
        /// </param>
        /// <exception cref="InvalidConfigurationException">
        /// Throws <see cref="InvalidConfigurationException"/> if relocation scope is invalid.
        /// </exception>
        public void ValidateRetentionPolicy(Guid agentId, RetentionPolicy config)
        {
            var relocationScope = config.RelocateOutdated.RelocationScope;
            // When relocation is disabled, nothing else in the policy is checked here, including
            // the agent id.
            if (!relocationScope.Enabled)
            {
                return;
            }

            // Guid.Empty is the id the nightly settings getter and setter use for the service-wide
            // configuration, and relocation is refused at that level.
            if (agentId == Guid.Empty)
            {
                throw new InvalidConfigurationException(RollupLocalization.RelocationNotAllowedCoreWidely);
            }

            // An unknown agent, an agent without a repository, or an Amazon S3 repository all
            // throw InvalidOperationException rather than InvalidConfigurationException.
            if (!_agentsProvider.AllAgents.ContainsKey(agentId) || _agentsProvider.AllAgents[agentId].Repository == null ||
                _agentsProvider.AllAgents[agentId].Repository.RepositoryType == Common.Contracts.Repositories.RepositoryType.AmazonS3)
            {
                throw new InvalidOperationException(RollupLocalization.RelocationNotAllowedForAgentInO3E);
            }

            // Now is read once so that all three spans are measured from the same instant.
            var now = DateTime.Now;

            // Each subtraction gives the length of time between a duration's start time and now.
            // For example, if KeepAll starts 3 hours back and KeepOnePerHour starts 48 hours back,
            // the limit is 51 hours. A relocation start 48 hours back then fails, while one 72
            // hours back passes.
            var relocationExpressionInHours = now - relocationScope.GetStartTime(now);
            var keepAllExpressionInHours = now - config.KeepAll.GetStartTime(now);
            var keepOnePerHourExpressionInHours = now - config.KeepOnePerHour.GetStartTime(now);

            var relocationRestorePointsLifeTimeLimit = keepOnePerHourExpressionInHours + keepAllExpressionInHours;

            // The comparison is inclusive, so a relocation span exactly equal to the combined
            // limit is rejected too.
            if (relocationExpressionInHours <= relocationRestorePointsLifeTimeLimit)
            {
                throw new InvalidConfigurationException(RollupLocalization.InvalidRelocationConfiguration);
            }
        }

        /// <summary>
        /// A configuration change needs no action here. The nightly settings getter reads the
        /// current configuration through ReadConfiguration each time it runs.
        /// </summary>
        protected override void ApplyConfiguration(RollupServiceConfiguration oldConfiguration, RollupServiceConfiguration newConfiguration)
        {
        }

        protected override RollupServiceConfiguration CreateDefaultConfiguration()
        {
            // A fresh service configuration holds only the factory's default retention policy.
            return new RollupServiceConfiguration { Policy = RetentionPolicyFactory.GetDefaultRetentionPolicy() };
        }

        protected override void OnInvalidConfigurationWrite(RollupServiceConfiguration config, InvalidConfigurationException exception)
        {
            base.OnInvalidConfigurationWrite(config, exception);
            // After the base handling, the exception is rethrown so an invalid write fails back to
            // the caller instead of being absorbed.
            throw exception;
        }

        /// <summary>
        /// Each enabled duration of the policy keeps MinPolicyQuantity..MaxPolicyQuantity of its unit; a "keep one per"
        /// duration is counted in units no shorter than the period it keeps one of.
        /// </summary>
        protected override void CheckConfigurationIsValid(RollupServiceConfiguration configuration)
        {
            var policy = configuration.Policy;
            // A configuration without a policy passes validation unchanged.
            if (policy == null)
            {
                return;
            }

            // Each generator maps a duration name to a full property path for error reporting. For
            // example, quantityName("KeepOnePerDay") yields "Policy.KeepOnePerDay.Quantity".
            var quantityName = CreateRetentionPropertyNameGenerator(RetentionPropertyNames.Quantity);
            var unitName = CreateRetentionPropertyNameGenerator(RetentionPropertyNames.Unit);
            // Each tuple holds the policy duration, its property name, and the smallest unit that
            // duration may be expressed in.
            var durations = new[]
            {
                Tuple.Create(policy.KeepAll, RetentionPropertyNames.KeepAll, RetentionUnit.Hours),
                Tuple.Create(policy.KeepOnePerHour, RetentionPropertyNames.KeepOnePerHour, RetentionUnit.Hours),
                Tuple.Create(policy.KeepOnePerDay, RetentionPropertyNames.KeepOnePerDay, RetentionUnit.Days),
                Tuple.Create(policy.KeepOnePerWeek, RetentionPropertyNames.KeepOnePerWeek, RetentionUnit.Weeks),
                Tuple.Create(policy.KeepOnePerMonth, RetentionPropertyNames.KeepOnePerMonth, RetentionUnit.Months),
                Tuple.Create(policy.KeepOnePerYear, RetentionPropertyNames.KeepOnePerYear, RetentionUnit.Years),
            };

            // Null and disabled durations are skipped, so their quantity and unit are never
            // range-checked.
            foreach (var duration in durations.Where(x => x.Item1 != null && x.Item1.Enabled))
            {
                // Durations whose smallest unit is hours get no unit check at all. For the others,
                // the allowed set is every RetentionUnit value numerically at or above the
                // minimum. KeepOnePerWeek therefore admits Weeks and anything declared above it.
                var allowedUnits = duration.Item3 == RetentionUnit.Hours
                    ? null
                    : Enum.GetValues(typeof(RetentionUnit)).Cast<RetentionUnit>().Where(x => x >= duration.Item3).ToList();
                CheckRetentionDuration(duration.Item1, quantityName(duration.Item2), unitName(duration.Item2), allowedUnits);
            }
        }

        protected override IConfigurator<AgentRetentionPolicy> SelectConfigurator(IAgentConfigurationController agentConfigurationController)
        {
            return agentConfigurationController.RetentionPolicy;
        }

        private static Func<string, string> CreateRetentionPropertyNameGenerator(string retentionDurationPropertyName)
        {
            // The returned closure captures the suffix. For a suffix of "Unit" and the name
            // "KeepAll", it returns "Policy.KeepAll.Unit".
            return policyPropertyName => RetentionPropertyNames.Policy + "." + policyPropertyName + "." + retentionDurationPropertyName;
        }

        private static class RetentionPropertyNames
        {
            public const string Policy = "Policy";
            public const string KeepAll = "KeepAll";
            public const string KeepOnePerHour = "KeepOnePerHour";
            public const string KeepOnePerDay = "KeepOnePerDay";
            public const string KeepOnePerWeek = "KeepOnePerWeek";
            public const string KeepOnePerMonth = "KeepOnePerMonth";
            public const string KeepOnePerYear = "KeepOnePerYear";
            public const string Quantity = "Quantity";
            public const string Unit = "Unit";
        }

        private static void CheckRetentionDuration(RetentionDuration value, string quantityPropertyName, string unitPropertyName, IEnumerable<RetentionUnit> alowedUnits)
        {
            try
            {
                // The quantity must lie between MinPolicyQuantity and MaxPolicyQuantity. A
                // quantity of 0 or 100 makes the validator raise an ArgumentException.
                RangeValidator.CheckInRange(value.Quantity, MinPolicyQuantity, MaxPolicyQuantity, quantityPropertyName);

                // A null set means the unit is accepted as is, which is how hour-based durations
                // are treated.
                if (alowedUnits != null)
                {
                    RangeValidator.CheckElementOfSet(value.Unit, alowedUnits, unitPropertyName);
                }
            }
            catch (ArgumentException exception)
            {
                // Any ArgumentException from the validators is wrapped, so callers see only
                // InvalidConfigurationException with the original exception inside.
                throw new InvalidConfigurationException(exception);
            }
        }

        private bool HasRecoveryPoints(IAgent agent)
        {
            if (agent == null)
            {
                throw new ArgumentNullException(nameof(agent));
            }

            // The check is answered by the recovery points provider using only the agent id.
            return _recoveryPointsProvider.AgentHasRecoveryPoints(agent.Id);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "it's OK")]
        private IEnumerable<Guid> StartRollupAsNightlyJob(CancellationToken cancellationToken, Guid nightlyJobTransactionId, ICollection<Guid> agentIds)
        {
            var startedJobIds = new List<Guid>();

            // agentIds must be non-null here because Any() throws on null, even though
            // GetAgentsForRollup tolerates a null sequence. An empty list raises a single skipped
            // event and returns an empty result.
            if (!agentIds.Any())
            {
                var message = SafeFormatter.Format(RollupLocalization.Culture, RollupLocalization.NoAgentsWithCompleteRecoveryPoints, _whiteLabelingService.WhiteLabelingInfo.AgentProductNamePlural);
                _eventGenerator.GenerateEvent<NightlyRollupSkippedEvent, NightlyRollupSkippedEventDetailsInfo>(new NightlyRollupSkippedEventDetailsInfo(message));
                Logger.Debug("Skipping rollup as nightly job. There are no agents that could be rolled up.");
                return startedJobIds;
            }

            // Agents dropped as unsuitable or failing the nightly checks get no job. Their events
            // are raised elsewhere, and the loop continues with the remaining agents.
            foreach (var agent in GetAgentsForRollup(agentIds))
            {
                if (!RollupNightlyConditionsValid(agent.Id))
                {
                    continue;
                }

                // Each job covers exactly one agent. The nightly transaction id ties every job
                // started in this run to that run.
                var rollupJobRequest = new RollupJobRequest { AgentIds = new AgentIdsCollection { agent.Id }, NightlyJobTransactionId = nightlyJobTransactionId, AgentRollupUpperBoundTime = GetLastSuccessfullAgentReplicationTimeStamp(agent)};
                var rollupJob = _backgroundJobService.PushJobToStart(rollupJobRequest);
                // Only ids of jobs actually pushed are returned, so the result can be shorter than
                // agentIds.
                startedJobIds.Add(rollupJob.Id);
            }

            return startedJobIds;
        }

        private IEnumerable<IAgent> GetAgentsForRollup(IEnumerable<Guid> requestedAgentIds)
        {
            // A null request is treated as an empty one and yields an empty agent list.
            var requestAgentsAgentIds = requestedAgentIds ?? Enumerable.Empty<Guid>();

            //Gets local agent objects
            var agents = requestAgentsAgentIds.Select(id => AgentsProvider.AllKnownAgents[id]).ToList();
            // An id missing from AllKnownAgents fails at the indexer on the line above, before any
            // suitability check.
            var agentsWithOldReplicationMode = agents.Where(x => !x.GetInfo().IsSuitableForRollup).ToList();


            if (agentsWithOldReplicationMode.Any())
            {
                // All unsuitable agents are reported in one event, with their display names joined
                // by commas, for example "AgentA,AgentB".
                var rollupJobSkippedManyReplicatedAgents = new RollupJobSkippedManyAgentsEventDetailsInfo(string.Join(",", agentsWithOldReplicationMode.Select(x => x.DisplayName)));
                _eventGenerator.GenerateEvent<RollupSkippedOldReplicationModeEvent, RollupJobSkippedManyAgentsEventDetailsInfo>(rollupJobSkippedManyReplicatedAgents);
            }

            // Except removes the unsuitable agents using the default equality of the agent objects
            // collected above.
            return agents.Except(agentsWithOldReplicationMode).ToList();
        }

        private void RollupNightlyJobSettingsSetter(NightlyJobId nightlyJobId, Guid agentId, NightlySettings settings)
        {
            // A non-empty agent id writes that agent's retention policy, and Guid.Empty writes the
            // service-wide configuration. The cast throws InvalidCastException if the settings
            // object is not of the matching type.
            if(agentId != Guid.Empty)
                AgentsProvider.AllKnownAgents[agentId].Configuration.RetentionPolicy.Set((AgentRetentionPolicy)settings);
            else
                WriteConfiguration((RollupServiceConfiguration)settings);
        }

        private NightlySettings RollupNightlyJobSettingsGetter(NightlyJobId nightlyJobId, Guid agentId)
        {
            // This mirrors the setter: an agent id reads that agent's retention policy, and
            // Guid.Empty reads the service-wide configuration.
            if (agentId != Guid.Empty)
                return AgentsProvider.AllKnownAgents[agentId].Configuration.RetentionPolicy.Get();
            else
                return ReadConfiguration();
        }

        private bool CheckActiveMigrationJobs(Guid agentId, out string errorMessage)
        {
            // Only active jobs implementing IAgentMigrationJob are considered. An agent is blocked
            // if it appears in the AgentIds of any one of them.
            var activeMigrationJobs = _backgroundJobService.BackgroundJobsProvider.GetActiveJobs<IAgentMigrationJob>();

            if (activeMigrationJobs.Any(job => job.Request.AgentIds.Contains(agentId)))
            {
                errorMessage = SafeFormatter.Format(RollupLocalization.Culture, RollupLocalization.DoNotStartRollupDuringAgentMigration, _whiteLabelingService.WhiteLabelingInfo.AgentProductName);
                return false;
            }

            // On success the message is set to empty because the out parameter must be assigned on
            // every path.
            errorMessage = string.Empty;
            return true;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "it's OK")]
        private bool RollupNightlyConditionsValid(Guid agentId)
        {
            string errorMessage;
            if (CheckActiveMigrationJobs(agentId, out errorMessage))
            {
                // Once the migration check passes, its empty message is replaced with the
                // repository-unreachable text. That text serves both the null-repository case and
                // the expected exception types below.
                var agent = AgentsProvider.AllKnownAgents[agentId];
                errorMessage = SafeFormatter.Format(RollupLocalization.Culture, RollupLocalization.AgentRepositoryNotReachable, agent.DisplayName);
                try
                {
                    var repository = agent.Repository;
                    if (repository == null)
                    {
                        _eventGenerator.GenerateEvent<NightlyRollupSkippedEvent, NightlyRollupSkippedEventDetailsInfo>(new NightlyRollupSkippedEventDetailsInfo(errorMessage));
                        Logger.Error("Repository reference for agent {0} is null", agentId);
                        return false;
                    }
                    else
                    {
                        // A failure while verifying the recovery points file system lands in the
                        // catch below.
                        repository.VerifyRecoveryPointsFileSystem();
                    }
                }
                catch (Exception exception)
                {
                    // InvalidOperationException and RepositoryUnavailableException are reported as
                    // an unreachable repository. Any other exception is reported with its own
                    // message. In every case the agent is skipped rather than failing the whole
                    // nightly run.
                    if (exception is InvalidOperationException || exception is RepositoryUnavailableException)
                    {
                        _eventGenerator.GenerateEvent<NightlyRollupSkippedEvent, NightlyRollupSkippedEventDetailsInfo>(new NightlyRollupSkippedEventDetailsInfo(errorMessage));
                        Logger.ErrorException(exception, "Skipping rollup as nightly job. Agent's repository is not reachable.");
                    }
                    else
                    {
                        _eventGenerator.GenerateEvent<NightlyRollupSkippedEvent, NightlyRollupSkippedEventDetailsInfo>(new NightlyRollupSkippedEventDetailsInfo(exception.Message));
                        Logger.ErrorException(exception, "Unexpected exception appeared during validation conditions for nightly rollup");
                    }

                    return false;
                }
            }
            else
            {
                // Here the message is the migration text set by CheckActiveMigrationJobs.
                _eventGenerator.GenerateEvent<NightlyRollupSkippedEvent, NightlyRollupSkippedEventDetailsInfo>(new NightlyRollupSkippedEventDetailsInfo(errorMessage));
                return false;
            }
            // True is reached only when no migration job holds the agent and its repository
            // verified without an exception.
            return true;
        }

        /* Returns the earliest last replicated recovery point timestamp of the agent if one exists, default(DateTime) otherwise */
        private static DateTime GetLastSuccessfullAgentReplicationTimeStamp(IAgent agent)
        {
            var agentRemoteSlaveSettings = agent.Configuration.ReplicationSettings.Get();

            // A missing settings object, a null target list, or an empty list all fall through to
            // default(DateTime).
            if (agentRemoteSlaveSettings != null && agentRemoteSlaveSettings.AgentRemoteSlaveCoreSettings != null && agentRemoteSlaveSettings.AgentRemoteSlaveCoreSettings.Any())
            {
                var lastReplicatedRecoveryPointTimestamps = new List<DateTime>();

                foreach (var agentRemoteSlaveCoreSetting in agentRemoteSlaveSettings.AgentRemoteSlaveCoreSettings)
                {
                    var lastSuccessfullReplicationDateTime = agentRemoteSlaveCoreSetting.LastReplicatedRecoveryPointTimestamp;
                    lastReplicatedRecoveryPointTimestamps.Add(lastSuccessfullReplicationDateTime);
                }

                // The minimum is the bound that every replication target has reached. For example,
                // targets last replicated at 10:00 and 08:00 give 08:00.
                return lastReplicatedRecoveryPointTimestamps.Min();
            }

            return default(DateTime);
        }
    }
}
