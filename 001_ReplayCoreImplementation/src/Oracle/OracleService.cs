/*
 * Manages Oracle protection for agents. It reads and writes Oracle settings for the whole core and
 * for single agents, hands Oracle jobs to the background job service, and reads agent Oracle
 * metadata and credentials from the metadata cache. Initialize registers two nightly jobs:
 * integrity check and log truncation. The nightly jobs service then calls back into the selectors,
 * the settings getters and setters, and the start methods defined here. Each start method walks
 * its agents one at a time, defers agents held by an active rollup job, enqueues work, and waits
 * while the entries it queued are still InQueue. Each settings callback treats Guid.Empty as the
 * core-wide settings and any other id as that agent's settings.
 */
#define CODE_ANALYSIS
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Oracle.Enums;
using Replay.Common.Contracts.Oracle.OracleExceptions;
using Replay.Common.Contracts.Transfer;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Oracle;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.Oracle;
using Replay.Core.Contracts.Oracle.EnableArchiveLogMode;
using Replay.Core.Contracts.Oracle.IntegrityCheck;
using Replay.Core.Contracts.Oracle.LogTruncation;
using Replay.Core.Contracts.Oracle.Remount;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Configuring;
using Replay.Core.Implementation.Rollup;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Oracle
{
    /// <summary>
    /// SuppressMessageAttribute is conditional on the CODE_ANALYSIS symbol, so the define at the
    /// top of the file is what keeps these suppressions in the compiled assembly.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok!")]
    public class OracleService : AgentsConfigurableService<OracleConfiguration, AgentOracleSettings>, IOracleService
    {
        /// <summary>
        /// Used only in debug log messages; matching against excluded writers is done by the id
        /// below.
        /// </summary>
        private const String OracleVssWriterName = "Oracle VSS Writer";
        /// <summary>
        /// Parsed with Guid.Parse on every comparison in IncludeOracleVssWriter and
        /// GetAgentOracleMetadataExtended, so it must stay a valid GUID string.
        /// </summary>
        private const String OracleVssWriterId = "26d02976-b909-43ad-af7e-62a4f625e372";
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IBackgroundJobsProvider _backgroundJobsProvider;
        private readonly IBackgroundJobService _backgroundJobService;
        private readonly INightlyJobsService _nightlyJobsService;
        private readonly ICompleteRecoveryPointsSelector _recoveryPointsSelector;
        private readonly IRepositoriesMaintenanceManager _repositoriesMaintenanceManager;
        private readonly IOracleIntegrityCheckQueueService _oracleIntegrityCheckQueueService;
        private readonly IOracleLogTruncationQueueService _oracleLogTruncationQueueService;
        private readonly IEventGenerator _eventGenerator;
        /// <summary>
        /// The constructor passes the same provider to the base class, and agents are looked up
        /// both through this field and through the inherited AgentsProvider property.
        /// </summary>
        private readonly IAgentsProvider _agentsProvider;
        private readonly IAgentsService _agentsService;
        private readonly IMetadataCacheService _metadataCacheService;
        /// <summary>
        /// Static, so every instance logs through one class logger.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Raised from OnOracleIntegrityChecked, and only for agents found among the protected
        /// agents.
        /// </summary>
        public event EventHandler<NightlyJobAgentEventArgs> OracleIntegrityChecked;

        public OracleService(IConfigurationService configurationService,
            IBackgroundJobService backgroundJobService,
            IAgentsProvider agentsProvider,
            IAgentsService agentsService,
            INightlyJobsService nightlyJobsService,
            ICompleteRecoveryPointsSelector recoveryPointsSelector,
            IRepositoriesMaintenanceManager repositoriesMaintenanceManager,
            IOracleIntegrityCheckQueueService oracleIntegrityCheckQueueService,
            IOracleLogTruncationQueueService oracleLogTruncationQueueService,
            IBackgroundJobsProvider backgroundJobsProvider,
            IRecoveryPointsProvider recoveryPointsProvider,
            IEventGenerator eventGenerator,
            IMetadataCacheService metadataCacheService)
            : base(agentsProvider, configurationService, "OracleService", true)
        {
            _backgroundJobService = backgroundJobService;
            _nightlyJobsService = nightlyJobsService;
            _recoveryPointsSelector = recoveryPointsSelector;
            _repositoriesMaintenanceManager = repositoriesMaintenanceManager;
            _oracleIntegrityCheckQueueService = oracleIntegrityCheckQueueService;
            _oracleLogTruncationQueueService = oracleLogTruncationQueueService;
            _backgroundJobsProvider = backgroundJobsProvider;
            _recoveryPointsProvider = recoveryPointsProvider;
            _eventGenerator = eventGenerator;
            _backgroundJobService = backgroundJobService;
            _agentsProvider = agentsProvider;
            _agentsService = agentsService;
            _metadataCacheService = metadataCacheService;
        }

        /// <summary>
        /// Pass-through to the queue service; each get reads the queue configuration anew rather
        /// than caching it here.
        /// </summary>
        public OracleIntegrityCheckQueueServiceConfiguration OracleIntegrityCheckQueueConfig
        {
            get { return _oracleIntegrityCheckQueueService.ReadConfiguration(); }
            set { _oracleIntegrityCheckQueueService.WriteConfiguration(value); }
        }

        public ICollection<IOracleIntegrityCheckQueueEntry> OracleIntegrityCheckQueueContents
        {
            get { return _oracleIntegrityCheckQueueService.QueueContents; }
        }

        /// <summary>
        /// The base class is initialized before the nightly jobs are registered. Each descriptor
        /// binds a start delegate, an agent selector, a settings getter and setter, a priority and
        /// a one-element NightlyJobId array.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            _nightlyJobsService.RegisterNightlyJob(
                new NightlyJobDescriptor(StartOracleIntegrityCheckAsNightlyJob,
                    SelectAgentsForOracleIntegrityCheckNightlyJob,
                    NightlyOracleIntegrityJobSettingsGetter,
                    NightlyOracleIntegrityJobSettingsSetter,
                    NightlyJobPriority.OracleIntegrityCheck,
                    new[] { NightlyJobId.AgentsIntegrityCheck },
                    true,
                    false,
                    true));
            // Built the same way as the integrity check descriptor; only the second of the three
            // boolean flags differs (true here, false there).
            _nightlyJobsService.RegisterNightlyJob(
                new NightlyJobDescriptor(StartOracleLogTruncationAsNightlyJob,
                    SelectAgentsForOracleLogTruncationNightlyJob,
                    NightlyOracleLogTruncationJobSettingsGetter,
                    NightlyOracleLogTruncationJobSettingsSetter,
                    NightlyJobPriority.OracleLogTruncation,
                    new[] { NightlyJobId.LogTruncation },
                    true,
                    true,
                    true));
        }

        /// <summary>
        /// Reads the full configuration on every call and returns only its core-wide Oracle
        /// integrity check section.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It's ok!")]
        public OracleIntegrityCheckSettings GetOracleIntegrityCheckSettings()
        {
            var config = ReadConfiguration();
            return config.CoreOracleSettings.OracleIntegrityCheckSettings;
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It's ok!")]
        public OracleLogTruncationSettings GetOracleLogTruncationSettings()
        {
            var config = ReadConfiguration();
            return config.CoreOracleSettings.OracleLogTruncationSettings;
        }

        /// <summary>
        /// Read-modify-write of the whole configuration: only the integrity check section is
        /// replaced, and every other section is written back as it was read.
        /// </summary>
        public void SetOracleIntegrityCheckSettings(OracleIntegrityCheckSettings settings)
        {
            var config = ReadConfiguration();
            config.CoreOracleSettings.OracleIntegrityCheckSettings = settings;
            WriteConfiguration(config);
        }

        /// <summary>
        /// Same read-modify-write as the integrity check setter, replacing only the log truncation
        /// section.
        /// </summary>
        public void SetOracleLogTruncationSettings(OracleLogTruncationSettings settings)
        {
            var config = ReadConfiguration();
            config.CoreOracleSettings.OracleLogTruncationSettings = settings;
            WriteConfiguration(config);
        }

        /// <summary>
        /// Goes through the agent's OracleSettings configurator, whose Change lambda replaces only
        /// the log truncation part of the agent's Oracle settings.
        /// </summary>
        public void SetAgentOracleLogTruncationSettings(Guid agentId, AgentOracleLogTruncationSettings settings)
        {
            AgentsProvider
                .AllKnownAgents[agentId]
                .Configuration
                .OracleSettings
                .Change(s => s.AgentOracleLogTruncationSettings = settings);
        }

        /// <summary>
        /// Same pattern as the log truncation setter, replacing only the agent's integrity check
        /// part.
        /// </summary>
        public void SetAgentOracleIntegrityCheckSettings(Guid agentId, AgentOracleIntegrityCheckSettings settings)
        {
            AgentsProvider
                .AllKnownAgents[agentId]
                .Configuration
                .OracleSettings
                .Change(s => s.AgentOracleIntegrityCheckSettings = settings);
        }

        /// <summary>
        /// This method and the next three only hand the request to the background job service; no
        /// Oracle-specific checks happen here.
        /// </summary>
        public IBackgroundJob TruncateLogs(OracleLogTruncationJobRequest request)
        {
            return _backgroundJobService.PushJobToStart(request);
        }

        public IBackgroundJob EnableArchiveLogMode(EnableArchiveLogModeJobRequest request)
        {
            return _backgroundJobService.PushJobToStart(request);
        }

        public IBackgroundJob RemountDatabases(OracleRemountJobRequest request)
        {
            return _backgroundJobService.PushJobToStart(request);
        }

        /// <summary>
        /// Unlike the three methods above, the job returned by PushJobToStart is discarded, so
        /// callers get no handle to the started job.
        /// </summary>
        public void StartDatabaseVerify(OracleIntegrityCheckJobRequest request)
        {
            _backgroundJobService.PushJobToStart(request);
        }

        /// <summary>
        /// Unknown or unprotected agent ids are ignored silently, and nothing is raised when no
        /// handler is attached.
        /// </summary>
        public void OnOracleIntegrityChecked(Guid agentId, Boolean isNightlyJob)
        {
            IProtectedAgent agent;
            if (AgentsProvider.ProtectedAgents.TryGetValue(agentId, out agent) && OracleIntegrityChecked != null)
            {
                OracleIntegrityChecked.Invoke(this, new NightlyJobAgentEventArgs(agent, isNightlyJob));
            }
        }

        /// <summary>
        /// An agent that is not protected yields an empty collection, which callers cannot tell
        /// apart from an agent that reports no TNS names.
        /// </summary>
        public StringCollection GetOracleTnsNames(Guid agentId, String oracleHomeName)
        {
            IProtectedAgent agent;
            if (AgentsProvider.ProtectedAgents.TryGetValue(agentId, out agent))
            {
                return agent.GetAgentClient().GetOracleTnsNames(oracleHomeName);
            }
            return new StringCollection();
        }

        /// <summary>
        /// When the agent is not among the protected agents this returns true without contacting
        /// any agent, so SaveOracleInstanceCredentials goes on to store the credentials.
        /// </summary>
        public Boolean VerifyOracleInstanceCredentials(Guid agentId, InstanceCredentials credentials)
        {
            IProtectedAgent agent;
            if (AgentsProvider.ProtectedAgents.TryGetValue(agentId, out agent))
            {
                return agent.GetAgentClient().VerifyOracleInstanceCredentials(credentials);
            }

            return true;
        }

        /// <summary>
        /// Guid.Parse throws FormatException on a malformed id. If verification returns false,
        /// nothing is stored and no error is raised. On success the entry for the same InstanceSid
        /// is replaced, the credentials are written to the agent's protection settings, and the
        /// Oracle metadata cache is refreshed.
        /// </summary>
        public void SaveOracleInstanceCredentials(String agentId, InstanceCredentials credentials)
        {
            var agentIdGuid = Guid.Parse(agentId);

            if (VerifyOracleInstanceCredentials(agentIdGuid, credentials))
            {
                var oldMetadataCredentials = _agentsService.AgentsProvider.AllKnownAgents[agentIdGuid].Descriptor.MetadataCredentials;
                // SingleOrDefault throws InvalidOperationException if two entries share the SID.
                // This method keeps at most one entry per SID by removing the old one before
                // adding the new one.
                var oldAlignOracleCredentials =
                    oldMetadataCredentials.OracleCredentials != null
                        ? oldMetadataCredentials.OracleCredentials.InstancesCredentials.SingleOrDefault(
                            i => i.InstanceSid == credentials.InstanceSid)
                        : null;

                if (oldAlignOracleCredentials != null)
                {
                    oldMetadataCredentials.OracleCredentials.InstancesCredentials.Remove(oldAlignOracleCredentials);
                }

                // Checked after the removal step, which was skipped when OracleCredentials was
                // null. For example, an agent with no Oracle credentials gets a new
                // OracleCredentials here, and then a one-element list from the Add below.
                if (oldMetadataCredentials.OracleCredentials == null)
                {
                    oldMetadataCredentials.OracleCredentials = new OracleCredentials();
                }

                oldMetadataCredentials.OracleCredentials.InstancesCredentials.Add(credentials);

                // The credentials are read through AllKnownAgents but written back through
                // ProtectedAgents, so the write needs the agent to be a protected agent.
                _agentsService.AgentsProvider
                    .ProtectedAgents[agentIdGuid]
                    .Configuration
                    .ProtectionSettings
                    .Change(settings => settings.MetadataCredentials = oldMetadataCredentials);

                // Refreshes the cache so metadata gathered with the new instance credentials
                // replaces the old cached copy.
                _metadataCacheService.ForceAgentOracleMetadataCacheUpdate(agentIdGuid);
            }
        }

        /// <summary>
        /// The cache update is forced before the cached metadata is read. An unknown agent id makes
        /// the method return without doing anything. Missing metadata or missing Oracle metadata
        /// throws OracleMetadataException.
        /// </summary>
        public void IncludeOracleVssWriter(String agentId)
        {
            _metadataCacheService.ForceAgentOracleMetadataCacheUpdate(Guid.Parse(agentId));

            IAgent agent;
            if (_agentsProvider.AllKnownAgents.TryGetValue(Guid.Parse(agentId), out agent))
            {
                var metadata = agent.GetCachedMetadata(true);

                if (metadata == null || metadata.OracleMetadata == null)
                {
                    var message = String.Format(OracleLocalization.Culture, OracleLocalization.UnableToGetAgentOracleMetadata,
                        agent.DisplayName);
                    throw new OracleMetadataException(message);
                }

                var isOracleServerInstalled = metadata.OracleMetadata.IsOracleServerInstalled;
                // Despite its name, this is true when the health status carries the
                // ArchiveLogNotEnabled flag, which is the case where inclusion is skipped.
                var isArchiveLogMode = metadata.OracleMetadata.HealthStatus.HasFlag(OracleHealthStatus.ArchiveLogNotEnabled);

                if (!isOracleServerInstalled)
                {
                    _logger.Debug(
                        "The Oracle is not installed on agent '{0}'. Skip including '{1}' to VSS writers list.",
                        agent.DisplayName,
                        OracleVssWriterName);
                }
                else if (isArchiveLogMode)
                {
                    _logger.Debug(
                        "Some Oracle instance is not in Archive log mode on agent '{0}'. Skip including '{1}' to VSS writers list.",
                        agent.DisplayName,
                        OracleVssWriterName);
                }
                else
                {
                    // Only excluded entries with the Oracle writer id and a non-empty name are
                    // included back. The cache is refreshed after each one, so with two matching
                    // entries it is refreshed twice, plus once at the start of the method.
                    Collection<ExcludedWriter> excludedWriters = agent.Configuration.OfTransfer.Get().ExcludedWriterIds;
                    var oracleVssWriters = excludedWriters.Where(x => x.Id == Guid.Parse(OracleVssWriterId) && !String.IsNullOrEmpty(x.Name));

                    foreach (ExcludedWriter oracleVssWriter in oracleVssWriters)
                    {
                        _logger.Debug("Including '{0}' for agent '{1}'...", oracleVssWriter.Name, agent.DisplayName);
                        _agentsService.IncludeWriterForAgent(agent, oracleVssWriter);
                        _metadataCacheService.ForceAgentOracleMetadataCacheUpdate(Guid.Parse(agentId));
                    }
                }
            }
        }

        /// <summary>
        /// Metadata is returned only when the cached metadata exists, reports an installed Oracle
        /// server, and has a non-null OracleMetadata. Every other path, including an unknown agent
        /// id, falls through to the throw. Here the installed flag is read from AgentMetadata,
        /// while IncludeOracleVssWriter reads it from OracleMetadata.
        /// </summary>
        public OracleMetadata GetAgentOracleMetadata(String agentId)
        {
            IAgent agent;
            if (_agentsProvider.AllKnownAgents.TryGetValue(Guid.Parse(agentId), out agent))
            {
                var metadata = agent.GetCachedMetadata(true);
                if (metadata != null && metadata.IsOracleServerInstalled)
                {
                    if (metadata.OracleMetadata != null)
                    {
                        return metadata.OracleMetadata;
                    }
                }
            }

            // agent is null when TryGetValue failed, so the raw id string stands in for the
            // display name in the message.
            var message = String.Format(OracleLocalization.Culture, OracleLocalization.UnableToGetAgentOracleMetadata,
                agent != null ? agent.DisplayName : agentId);
            throw new OracleMetadataException(message);
        }

        /// <summary>
        /// Same gatekeeping as GetAgentOracleMetadata. IsOracleVssWriterExcluded matches on the
        /// writer id alone, whereas IncludeOracleVssWriter also needs a non-empty writer name.
        /// </summary>
        public OracleMetadataExtended GetAgentOracleMetadataExtended(String agentId)
        {
            IAgent agent;
            if (_agentsProvider.AllKnownAgents.TryGetValue(Guid.Parse(agentId), out agent))
            {
                var metadata = agent.GetCachedMetadata(true);
                if (metadata != null && metadata.IsOracleServerInstalled)
                {
                    if (metadata.OracleMetadata != null)
                    {
                        var oracleMetadataExtended = new OracleMetadataExtended
                        {
                            OracleMetadata = metadata.OracleMetadata,
                            IsOracleVssWriterExcluded =
                                agent.Configuration.OfTransfer.Get().ExcludedWriterIds.Any(
                                    id => id.Id == Guid.Parse(OracleVssWriterId))
                        };

                        return oracleMetadataExtended;
                    }
                }
            }

            var message = String.Format(OracleLocalization.Culture, OracleLocalization.UnableToGetAgentOracleMetadata,
                agent != null ? agent.DisplayName : agentId);
            throw new OracleMetadataException(message);
        }

        /// <summary>
        /// Tells the base configurable-service class which per-agent configurator holds
        /// AgentOracleSettings.
        /// </summary>
        protected override IConfigurator<AgentOracleSettings> SelectConfigurator(IAgentConfigurationController agentConfigurationController)
        {
            return agentConfigurationController.OracleSettings;
        }

        /// <summary>
        /// Guid.Empty selects the core-wide settings and any other id selects that agent's
        /// settings; nightlyJobId is not used.
        /// </summary>
        protected NightlySettings NightlyOracleIntegrityJobSettingsGetter(NightlyJobId nightlyJobId, Guid agentId)
        {
            if (agentId != Guid.Empty)
            {
                return AgentsProvider.AllKnownAgents[agentId].Configuration.OracleSettings.Get().AgentOracleIntegrityCheckSettings;
            }
            return GetOracleIntegrityCheckSettings();
        }

        /// <summary>
        /// The cast throws InvalidCastException when the settings object is not of the type
        /// expected for the branch chosen by agentId.
        /// </summary>
        protected void NightlyOracleIntegrityJobSettingsSetter(NightlyJobId nightlyJobId, Guid agentId, NightlySettings settings)
        {
            if (agentId != Guid.Empty)
            {
                SetAgentOracleIntegrityCheckSettings(agentId, (AgentOracleIntegrityCheckSettings)settings);
            }
            else
            {
                SetOracleIntegrityCheckSettings((OracleIntegrityCheckSettings)settings);
            }
        }

        /// <summary>
        /// Mirrors the integrity check getter, for the log truncation section.
        /// </summary>
        protected NightlySettings NightlyOracleLogTruncationJobSettingsGetter(NightlyJobId nightlyJobId, Guid agentId)
        {
            if (agentId != Guid.Empty)
            {
                return AgentsProvider.AllKnownAgents[agentId].Configuration.OracleSettings.Get().AgentOracleLogTruncationSettings;
            }
            return GetOracleLogTruncationSettings();
        }

        /// <summary>
        /// Mirrors the integrity check setter, including the cast that throws on a mismatched
        /// settings type.
        /// </summary>
        protected void NightlyOracleLogTruncationJobSettingsSetter(NightlyJobId nightlyJobId, Guid agentId, NightlySettings settings)
        {
            if (agentId != Guid.Empty)
            {
                SetAgentOracleLogTruncationSettings(agentId, (AgentOracleLogTruncationSettings)settings);
            }
            else
            {
                SetOracleLogTruncationSettings((OracleLogTruncationSettings)settings);
            }
        }

        /// <summary>
        /// nightlyJobId is ignored. The recovery points selector receives a predicate that admits
        /// only agents whose repository the maintenance manager reports as maintained, and the
        /// result is materialized into a list here.
        /// </summary>
        private IEnumerable<Guid> SelectAgentsForOracleIntegrityCheckNightlyJob(NightlyJobId? nightlyJobId)
        {
            var suitableAgents =
                _recoveryPointsSelector.GetAgentsSuitableForOracleIntegrityCheck(
                    agent => _repositoriesMaintenanceManager.IsAgentRepositoryMaintained(agent.Id))
                    .Select(x => x.Id)
                    .ToList();

            return suitableAgents;
        }

        /// <summary>
        /// nightlyJobId is ignored. The query is not materialized, so replication-source agents are
        /// excluded and the Oracle check runs only when the caller enumerates the result, against
        /// the cached metadata at that moment.
        /// </summary>
        private IEnumerable<Guid> SelectAgentsForOracleLogTruncationNightlyJob(NightlyJobId? nightlyJobId)
        {
            var suitableAgents =
                _agentsProvider.ProtectedAgents
                    .Where(agent => agent.Value.AgentType != AgentType.ReplicationSource &&
                                    HasOracleInstance(agent.Value))
                    .Select(agent => agent.Key);

            return suitableAgents;
        }

        /// <summary>
        /// Missing cached metadata counts as no Oracle instance, so such agents are left out of log
        /// truncation.
        /// </summary>
        private static Boolean HasOracleInstance(IAgent agent)
        {
            AgentMetadata metadata = agent.GetCachedMetadata(false);

            return metadata != null && metadata.IsOracleServerInstalled;
        }

        /// <summary>
        /// Receives agents from SelectAgentsForOracleIntegrityCheckNightlyJob through the nightly
        /// jobs service. Returns the ids of jobs already attached to queue entries when the loops
        /// end; entries whose job has not been created by then are left out.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Need to refactor!")]
        private IEnumerable<Guid> StartOracleIntegrityCheckAsNightlyJob(
            CancellationToken cancellationToken, 
            Guid nightlyJobTransactionId, 
            IEnumerable<Guid> agents)
        {
            _logger.Debug("Starting Oracle integrity checks as nightly job...");

            // Copied into a list because agents are removed from it as they are processed, and the
            // caller's sequence must not be touched.
            var agentsCollection = agents.ToList();

            // Collects entries across all agents, so the wait below also covers entries queued for
            // earlier agents.
            var oracleIntegirtyCheckQueueEntries = new List<IOracleIntegrityCheckQueueEntry>();
            // Each pass defers agents that belong to an active rollup job and retries them after a
            // one-second pause. The method returns once every agent has been removed from
            // agentsCollection or cancellation has been requested.
            while (agentsCollection.Any() && !cancellationToken.IsCancellationRequested)
            {
                var agentsIdsWhatAreInProcess = new List<Guid>();
                // Collects the agents of every active rollup job. For example, with agents A, B
                // and C and a rollup job running on B, the first pass handles A and C, sleeps one
                // second, and the next pass retries B against a fresh list of rollup jobs.
                List<Guid> activeRollupJobsIds = _backgroundJobsProvider.GetActiveJobs<IRollupJob>().Select(x => x.Id).ToList();

                foreach (Guid id in activeRollupJobsIds)
                {
                    agentsIdsWhatAreInProcess.AddRange(_backgroundJobsProvider.GetInfoById(id, false).Request.AgentIds.ToList());
                }
                List<Guid> agentsIdsWhichAreNotInProcess = agentsCollection.Where(x => !agentsIdsWhatAreInProcess.Contains(x)).ToList();

                while (agentsIdsWhichAreNotInProcess.Any() && !cancellationToken.IsCancellationRequested)
                {
                    // Always processes the head of the list; the agent is removed from both lists
                    // at the end of the iteration.
                    Guid agentId = agentsIdsWhichAreNotInProcess.First();
                    IAgent agent = AgentsProvider.AllKnownAgents[agentId];

                    var hasValidOracleRecoveryPoint = false;
                    // One request is queued per recovery point the helper yields, that is, at most
                    // one per protection group.
                    foreach (var recoveryPoint in GetRecoveryPointsForNightlyOracleIntegrityChecking(agent))
                    {
                        hasValidOracleRecoveryPoint = true;
                        var requst = new OracleIntegrityCheckJobRequest
                        {
                            RecoveryPointId = recoveryPoint.Id,
                            AgentIds = new AgentIdsCollection { agent.Id },
                            NightlyJobTransactionId = nightlyJobTransactionId,
                            IsNightlyJob = true
                        };
                        IOracleIntegrityCheckQueueEntry entry = _oracleIntegrityCheckQueueService.EnqueueOracleIntegrityCheck(requst);
                        oracleIntegirtyCheckQueueEntries.Add(entry);
                    }

                    // An agent with no qualifying recovery point gets a skipped event instead of a
                    // queue entry, and the wait below then only covers earlier entries.
                    if (!hasValidOracleRecoveryPoint)
                    {
                        GenerateNightlyOracleIntegrityCheckSkippedForAgentsEvent(agent.Id, agent.DisplayName);
                    }

                    // Waits until none of the entries queued so far, for this agent or earlier
                    // ones, is still InQueue, polling once a second, so only one agent's checks
                    // wait in the queue at a time. Cancellation ends the wait, and no further
                    // agents are processed.
                    while (
                        oracleIntegirtyCheckQueueEntries.Any(check => check.Status == OracleIntegrityCheckQueueEntryStatus.InQueue))
                    {
                        if (cancellationToken.WaitHandle.WaitOne(1000))
                        {
                            _logger.Warn("Several Oracle integrity check queue entries are still present in the queue '{0}'. Stop waiting for them due to cancellation request.",
                                String.Join(
                                    ", ",
                                    oracleIntegirtyCheckQueueEntries.Where(
                                        check => check.Status == OracleIntegrityCheckQueueEntryStatus.InQueue)
                                        .Select(e => "Job id:" + e.Id + " RP id:" + e.RecoveryPointId)));
                            break;
                        }
                    }

                    // The agent is removed even after a cancellation break, and both loops then
                    // stop on their cancellation checks.
                    agentsCollection.Remove(agentId);
                    agentsIdsWhichAreNotInProcess.Remove(agentId);
                }

                // Thread.Sleep does not observe the cancellation token, so every pass, including
                // the last one and one ended by cancellation, adds a one-second pause.
                Thread.Sleep(TimeSpan.FromSeconds(1));
            }

            // Only entries whose OracleIntegrityCheckJob is set contribute ids.
            var jobIds = oracleIntegirtyCheckQueueEntries
                .Where(check => check.OracleIntegrityCheckJob != null)
                .Select(check => check.OracleIntegrityCheckJob.Id)
                .ToList();

            return jobIds;
        }

        /// <summary>
        /// Follows the same outer and inner loop as the integrity check. It differs in that every
        /// selected agent gets exactly one request, whatever its recovery points.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Need to refactor!")]
        private IEnumerable<Guid> StartOracleLogTruncationAsNightlyJob(
            CancellationToken cancellationToken, 
            Guid nightlyJobTransactionId, 
            IEnumerable<Guid> agents)
        {
            _logger.Debug("Starting Oracle log truncation as nightly job...");

            var agentsCollection = agents.ToList();

            var oracleLogTruncationQueueEntries = new List<IOracleLogTruncationQueueEntry>();
            while (agentsCollection.Any() && !cancellationToken.IsCancellationRequested)
            {
                var agentsIdsWhatAreInProcess = new List<Guid>();
                List<Guid> activeRollupJobsIds = _backgroundJobsProvider.GetActiveJobs<IRollupJob>().Select(x => x.Id).ToList();

                foreach (Guid id in activeRollupJobsIds)
                {
                    agentsIdsWhatAreInProcess.AddRange(_backgroundJobsProvider.GetInfoById(id, false).Request.AgentIds.ToList());
                }
                List<Guid> agentsIdsWhichAreNotInProcess = agentsCollection.Where(x => !agentsIdsWhatAreInProcess.Contains(x)).ToList();

                while (agentsIdsWhichAreNotInProcess.Any() && !cancellationToken.IsCancellationRequested)
                {
                    Guid agentId = agentsIdsWhichAreNotInProcess.First();
                    // The cast to ProtectedAgent throws InvalidCastException for any other agent
                    // type; it is needed for ReadMetadataCredentials.
                    var agent = (ProtectedAgent)AgentsProvider.AllKnownAgents[agentId];

                    var request = new OracleLogTruncationJobRequest
                    {
                        AgentIds = new AgentIdsCollection { agent.Id },
                        Credentials = agent.ReadMetadataCredentials(),
                        IsNightlyJob = true
                    };
                    IOracleLogTruncationQueueEntry entry = _oracleLogTruncationQueueService.EnqueueOracleLogTruncation(request);
                    oracleLogTruncationQueueEntries.Add(entry);

                    // Same one-agent-at-a-time wait as the integrity check. Cancellation stops
                    // waiting, and the remaining agents are not enqueued.
                    while (
                        oracleLogTruncationQueueEntries.Any(truncation => truncation.Status == OracleLogTruncationQueueEntryStatus.InQueue))
                    {
                        if (cancellationToken.WaitHandle.WaitOne(1000))
                        {
                            _logger.Warn("Several Oracle log truncation queue entries are still present in the queue '{0}'. Stop waiting for them due to cancellation request.",
                                String.Join(
                                    ", ",
                                    oracleLogTruncationQueueEntries.Where(
                                        check => check.Status == OracleLogTruncationQueueEntryStatus.InQueue)
                                        .Select(e => "Job id:" + e.Id + " Agent id:" + e.AgentId)));
                            break;
                        }
                    }

                    // As in the integrity check, removal happens even after a cancellation break.
                    agentsCollection.Remove(agentId);
                    agentsIdsWhichAreNotInProcess.Remove(agentId);
                }

                // Not interruptible by the token, so each pass ends with a full one-second pause.
                Thread.Sleep(TimeSpan.FromSeconds(1));
            }

            // Entries with no OracleLogTruncationJob yet contribute no id.
            var jobIds =
                oracleLogTruncationQueueEntries.Where(truncation => truncation.OracleLogTruncationJob != null)
                    .Select(check => check.OracleLogTruncationJob.Id)
                    .ToList();

            return jobIds;
        }

        /// <summary>
        /// The parameter named agent holds the agent id. The event details carry that id, the
        /// localized OracleIntegrityCheckHasPerformed text and the display name.
        /// </summary>
        private void GenerateNightlyOracleIntegrityCheckSkippedForAgentsEvent(Guid agent, String agentDisplayName)
        {
            _eventGenerator.GenerateEvent<NightlyOracleIntegrityCheckSkippedEvent, NightlyOracleIntegrityCheckSkippedEventDetailsInfo>(
                new NightlyOracleIntegrityCheckSkippedEventDetailsInfo(agent, OracleLocalization.OracleIntegrityCheckHasPerformed,
                    agentDisplayName));
        }

        /// <summary>
        /// Lazy iterator: no recovery points are queried until the caller enumerates it. For each
        /// protection group, it keeps the agent's recovery points whose volume names match any of
        /// the group's source volumes, ignoring letter case, and takes the newest. For example,
        /// with a group on C: and points at 01:00 (C:, D:) and 02:00 (D: only), only the 01:00
        /// point matches. That point is yielded if it has Oracle databases and is not yet checked.
        /// Older points are never considered once the newest one fails these checks.
        /// </summary>
        private IEnumerable<IRecoveryPoint> GetRecoveryPointsForNightlyOracleIntegrityChecking(IAgent agent)
        {
            AgentProtectionConfiguration agentProtectionConfiguration = agent.Configuration.OfProtection.Get();

            if (agentProtectionConfiguration != null)
            {
                foreach (AgentProtectionGroupConfiguration pg in agentProtectionConfiguration.ProtectionGroups)
                {
                    // QueryRecoveryPoints runs once per protection group, so an agent with three
                    // groups is queried three times.
                    IRecoveryPoint[] recoveryPointsForProtectionGroup = _recoveryPointsProvider.QueryRecoveryPoints(agent.Id).Values
                        .Where(recoveryPoint => recoveryPoint.VolumeImages.Select(v => v.VolumeName)
                            .Intersect(pg.SourceVolumes, new VolumeNameLetterCaseInsensitiveEqualityComparer())
                            .Any()).ToArray();
                    IRecoveryPoint recoveryPoint = recoveryPointsForProtectionGroup
                        .OrderByDescending(rp => rp.UtcCreateTimestamp).FirstOrDefault();

                    if (recoveryPoint != null && recoveryPoint.HasOracleDatabases && !recoveryPoint.OracleIntegrityChecked)
                    {
                        yield return recoveryPoint;
                    }
                }
            }
        }
    }
}
