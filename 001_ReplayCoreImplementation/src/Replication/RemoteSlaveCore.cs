/*
 * Tracks one remote core that this core replicates agents to. It keeps the stored configuration, a
 * cached pairing status, and a thread-safe dictionary of replicated agent objects keyed by agent
 * id. Adding agents first checks the pairing state, then records a per-agent replication setting,
 * creates the agent object and calls the remote core through a freshly built replication client,
 * with an optional seed-drive copy. Pairing-status updates from the cache are handled on
 * background tasks: they raise events, replace the stored status and update each agent. Initialize
 * must run before any other member, and Dispose detaches the event handlers.
 */
namespace Replay.Core.Implementation.Replication
{
    using System.Diagnostics.CodeAnalysis;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using Replay.Common.Contracts.CollectionAlgorithms;
    using Common.Contracts;
    using Common.Contracts.Metadata;
    using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
    using Replay.Common.WhiteLabeling.Contracts;
    using Core.Contracts.Agents;
    using Core.Contracts.Events;
    using Core.Contracts.Events.EventDefinitions.Replication.Configuration;
    using Core.Contracts.Events.EventDefinitions.Replication.Pairing;
    using Core.Contracts.Exchange;
    using Core.Contracts.Licensing;
    using Core.Contracts.Replication;
    using Core.Contracts.Replication.Pairing;
    using Core.Contracts.Replication.SeedDrive;
    using Core.Contracts.Replication.Status;
    using Core.Contracts.Utilities;
    using Core.Implementation.Agents;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    /// <summary>
    /// Pairs the stored configuration for one remote core with the live agent objects built from
    /// it. Every outgoing call builds a new replication client from the configuration's current
    /// Uri.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "i need it")]
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "but not must")]
    public class RemoteSlaveCore : RemoteCore, IRemoteSlaveCore
    {
        /// <summary>
        /// Shared by all instances. Debug messages name the remote core by DisplayName and Id, and
        /// agents by display name and id.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// The same object is handed to the base constructor. Setters on this class change it in
        /// place and then raise the configuration-change notification.
        /// </summary>
        private readonly RemoteSlaveCoreConfiguration _remoteSlaveCoreConfiguration;
        /// <summary>
        /// Created in Initialize and set to null in Dispose. The event handler and Dispose check
        /// for null before using it.
        /// </summary>
        private CachedReplicationPairingStatus _cachedStatus;
        /// <summary>
        /// Replicated agents keyed by agent id, so one agent appears at most once per remote core.
        /// It is null until Initialize runs and again after Dispose.
        /// </summary>
        private ConcurrentDictionary<Guid, IRemoteReplicatedSlaveAgent> _replicatedAgents;

        /// <summary>
        /// Makes Dispose run its cleanup only once, and makes late CoreAddedToReplication events
        /// return without doing anything.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Only stores the configuration. Agents and the status cache are built later in
        /// Initialize, once the dependency properties are assigned.
        /// </summary>
        public RemoteSlaveCore(RemoteSlaveCoreConfiguration remoteSlaveCoreConfiguration)
            : base(remoteSlaveCoreConfiguration)
        {
            _remoteSlaveCoreConfiguration = remoteSlaveCoreConfiguration;
        }

        /// <summary>
        /// The [ExternalDependency] properties are assigned from outside. Initialize reads
        /// RemoteCoresProvider, CoreReplicationClientFactory, WhiteLabelingService and
        /// AgentsProvider, so those must be set before it runs.
        /// </summary>
        [ExternalDependency]
        public ICoreReplicationClientFactory CoreReplicationClientFactory { get; set; }

        [ExternalDependency]
        public IRemoteReplicatedSlaveAgentFactory RemoteReplicatedSlaveAgentFactory { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IEventGenerator EventGenerator { get; set; }

        [ExternalDependency]
        public IExchangeService ExchangeService { get; set; }

        [ExternalDependency]
        public ISeedDriveService SeedDriveService { get; set; }

        [ExternalDependency]
        public IAgentJobsCanceler AgentJobsCanceler { get; set; }

        [ExternalDependency]
        public IWhiteLabelingService WhiteLabelingService { get; set; }

        [ExternalDependency]
        public IRemoteCoresProvider RemoteCoresProvider { get; set; }

        [ExternalDependency]
        public ILicenseService LicenseService { get; set; }

        /// <summary>
        /// Reads and writes the IsReachable flag on the stored pairing status.
        /// </summary>
        public bool IsReachable
        {
            get { return _remoteSlaveCoreConfiguration.PairingStatus.IsReachable; }
            // Does nothing when the value is unchanged. Otherwise it raises the reachability
            // event, flips the flag on the stored status object, and passes that same object to
            // StatusChangedEventHandler, which runs the per-agent processing in the background.
            set
            {
                if (_remoteSlaveCoreConfiguration.PairingStatus.IsReachable != value)
                {
                    var newStatus = _remoteSlaveCoreConfiguration.PairingStatus;
                    // The stored status object is updated in place, so the handler cannot see the
                    // change of reachability; the event is raised here.
                    EventGenerator.GenerateEvent<ReplicationSlaveIsReachableChangedEvent, RemoteSlaveCoreEventDetailsInfo>(new RemoteSlaveCoreEventDetailsInfo(Id));
                    newStatus.IsReachable = value;
                    StatusChangedEventHandler(newStatus);
                }
            }
        }

        /// <summary>
        /// Returns an array snapshot, so callers can enumerate it while agents are added or
        /// removed.
        /// </summary>
        public IEnumerable<IRemoteReplicatedSlaveAgent> ReplicatedAgents
        {
            get { return _replicatedAgents.Values.ToArray(); }
        }

        public RemoteSlaveCoreConfiguration RemoteSlaveCoreConfiguration
        {
            get { return _remoteSlaveCoreConfiguration; }
        }

        public Uri Uri
        {
            get { return _remoteSlaveCoreConfiguration.Uri; }
        }

        /// <summary>
        /// The order matters. The dictionary and the status cache must exist before
        /// CreateAgentsFromConfiguration, which reads the pairing status and adds agents. The
        /// handler is subscribed before the cache exists, but it returns early while _cachedStatus
        /// is null.
        /// </summary>
        [InitializationMethod]
        public override void Initialize()
        {
            base.Initialize();
            RemoteCoresProvider.CoreAddedToReplication += CoreAddedToReplicationEventHandler;
            _replicatedAgents = new ConcurrentDictionary<Guid, IRemoteReplicatedSlaveAgent>();
            _cachedStatus = new CachedReplicationPairingStatus(CoreReplicationClientFactory, this, WhiteLabelingService, CoreMetadataService);
            CreateAgentsFromConfiguration();
        }

        /// <summary>
        /// Wraps FindReplicatedAgentById. A missing id becomes an ArgumentException whose message
        /// names the white-labeled agent product and the id, instead of a null return.
        /// </summary>
        public IRemoteReplicatedSlaveAgent FindReplicatedAgentByIdWithVerify(Guid agentId)
        {
            IRemoteReplicatedSlaveAgent replicatedAgent = FindReplicatedAgentById(agentId);
            if (replicatedAgent == null)
            {
                throw new ArgumentException(SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.AgentWithIdWasNotFound, WhiteLabelingService.WhiteLabelingInfo.AgentProductName, agentId));
            }

            return replicatedAgent;
        }

        /// <summary>
        /// Identity fields come from the stored configuration, and state fields come from the
        /// pairing status. With forceRefresh false the cache may answer without contacting the
        /// remote core.
        /// </summary>
        public RemoteSlaveCoreInfo GetInfo(bool forceRefresh)
        {
            ReplicationPairingStatus pairingStatus = GetPairingStatus(forceRefresh);
            // Remote core status
            RemoteSlaveCoreInfo remoteCoreInfo = new RemoteSlaveCoreInfo
                                                     {
                                                         Id = _remoteSlaveCoreConfiguration.Id,
                                                         HostName = _remoteSlaveCoreConfiguration.HostName,
                                                         Uri = _remoteSlaveCoreConfiguration.Uri,
                                                         State = pairingStatus.State,
                                                         IsReachable = pairingStatus.IsReachable,
                                                         Comments = pairingStatus.Comments,
                                                         CustomerId = pairingStatus.CustomerId,
                                                         EmailAddress = pairingStatus.EmailAddress,
                                                         ErrorDetails = pairingStatus.ErrorDetails,
                                                         WasRequested = _remoteSlaveCoreConfiguration.WasRequested,
                                                         Version = pairingStatus.Version,
                                                         IsReplicationOnlyRepositorySupported = _remoteSlaveCoreConfiguration.IsReplicationOnlyRepositorySupported
                                                     };

            // Replicated agents status
            ConcurrentBag<RemoteCoreAgentInfo> agentInfos = new ConcurrentBag<RemoteCoreAgentInfo>();
            // Each agent's info is collected in parallel into a ConcurrentBag. The order of Agents
            // in the result is therefore not tied to the dictionary order.
            Parallel.ForEach(_replicatedAgents.Values.ToArray(), replicatedAgentInfo => agentInfos.Add(replicatedAgentInfo.GetInfo(false)));

            // for remote core info
            remoteCoreInfo.Agents.AddRange(agentInfos);
            return remoteCoreInfo;
        }

        /// <summary>
        /// Enumerates the live concurrent dictionary directly. Agents added or removed during the
        /// loop may or may not be included, but the enumeration itself does not throw.
        /// </summary>
        public ReplicationCoreSummaryInfo GetSummaryInfo()
        {
            ReplicationCoreSummaryInfo remoteCoreInfo = new ReplicationCoreSummaryInfo
            {
                Id = _remoteSlaveCoreConfiguration.Id,
                HostName = _remoteSlaveCoreConfiguration.HostName
            };

            foreach (var replicatedAgent in _replicatedAgents)
            {
                remoteCoreInfo.Agents.Add(replicatedAgent.Value.GetSummaryInfo());
            }

            return remoteCoreInfo;
        }

        /// <summary>
        /// All status reads in this class go through the cache. forceRefresh true asks it for a
        /// fresh value instead of a cached one.
        /// </summary>
        public ReplicationPairingStatus GetPairingStatus(bool forceRefresh)
        {
            return _cachedStatus.GetValue(forceRefresh);
        }

        /// <summary>
        /// Removes every local replicated agent, cancelling its jobs, and then raises a deletion
        /// event with the display name. It makes no call to the remote core. DeletePairing is the
        /// variant that does.
        /// </summary>
        public void Delete()
        {
            // Iterates a snapshot because RemoveAgent removes entries from the dictionary.
            foreach (var replicatedAgent in _replicatedAgents.Values.ToArray())
            {
                RemoveAgent(replicatedAgent);
            }

            EventGenerator.GenerateEvent<DeleteRemoteSlaveCoreEvent, RemoteSlaveCoreEventDetailsInfo>(new RemoteSlaveCoreEventDetailsInfo(DisplayName));
        }

        /// <summary>
        /// Request path: it is valid only when the pairing was created as a request (WasRequested
        /// true) and the stored state is Established or Requested. Agents are added locally before
        /// the remote call. It returns the seed-drive job id when a copy was requested, and
        /// Guid.Empty otherwise.
        /// </summary>
        public Guid AddAgentsByRequest(AddAgentsRequest addAgentsRequest)
        {
            _logger.Debug("Start adding agents for the remote slave core '{0}' ({1}) using request.", DisplayName, Id);

            // Guards against a core set up by demand, whose agents must go through
            // AddAgentsByDemand.
            if (!_remoteSlaveCoreConfiguration.WasRequested)
            {
                // This should never happen
                string message = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.FailedToExecuteRequestCoreDemanded, DisplayName);
                _logger.Error(ReplicationLocalization.FailedToExecuteRequestCoreDemanded, DisplayName);
                throw new InvalidOperationException(message);
            }

            if (_remoteSlaveCoreConfiguration.PairingStatus.State != ReplicationPairingState.Established && _remoteSlaveCoreConfiguration.PairingStatus.State != ReplicationPairingState.Requested)
            {
                string message = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.FailedToExecuteRequestReplicationIsNotEstablished, DisplayName);
                _logger.Error(ReplicationLocalization.FailedToExecuteRequestReplicationIsNotEstablished, DisplayName);
                throw new InvalidOperationException(message);
            }

            Guid result = Guid.Empty;
            // If a local add throws, the remote call is never made. Agents added before the
            // failure stay registered locally.
            AddReplicatedAgents(addAgentsRequest.RequestedAgents, addAgentsRequest.IsPaused);
            AddAgentsByRequestRemote(addAgentsRequest);
            // A seed-drive copy starts only after the remote core has accepted the agents.
            if (addAgentsRequest.CopySeedDriveJobRequest != null)
            {
                result = SeedDriveService.CopyToSeedDrive(addAgentsRequest.CopySeedDriveJobRequest);
            }

            OnConfigurationChanged();

            // This is intentionally done so client could get result, but we don't wait for core to update status 
            // about outgoing replication (the issue is we only update it, when we get state change notification)
            Task.Factory.StartNew(() => StatusChangedEventHandler(_cachedStatus.GetValue(true)), TaskCreationOptions.LongRunning).IgnoreExceptions();

            _logger.Debug("Finished adding agents for the remote slave core '{0}' ({1}).", DisplayName, Id);

            return result;
        }

        /// <summary>
        /// Demand path, the mirror of AddAgentsByRequest. It is valid only when WasRequested is
        /// false and the stored state is Established or Requested.
        /// </summary>
        public Guid AddAgentsByDemand(AddAgentsDemand addAgentsDemand)
        {
            _logger.Debug("Start adding agents for the remote slave core '{0}' ({1}) using demand.", DisplayName, Id);

            if (_remoteSlaveCoreConfiguration.WasRequested)
            {
                // This should never happen
                string message = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.FailedToExecuteDemandCoreWasRequested, DisplayName);
                _logger.Error(ReplicationLocalization.FailedToExecuteDemandCoreWasRequested, DisplayName);
                throw new InvalidOperationException(message);
            }

            if (_remoteSlaveCoreConfiguration.PairingStatus.State != ReplicationPairingState.Established && _remoteSlaveCoreConfiguration.PairingStatus.State != ReplicationPairingState.Requested)
            {
                string message = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.FailedToExecuteDemandCoreReplicationStateIsNotEstablished, DisplayName);
                _logger.Error(ReplicationLocalization.FailedToExecuteDemandCoreReplicationStateIsNotEstablished, DisplayName);
                throw new InvalidOperationException(message);
            }

            Guid result = Guid.Empty;
            // The remote verification runs before any local change. If the remote core refuses, no
            // settings or agent objects are created locally.
            VerifyAddAgentsByDemandRemote(addAgentsDemand);
            AddReplicatedAgents(addAgentsDemand.DemandedAgents, addAgentsDemand.IsPaused);
            AddAgentsByDemandRemote(addAgentsDemand);
            if (addAgentsDemand.CopySeedDriveJobRequest != null)
            {
                result = SeedDriveService.CopyToSeedDrive(addAgentsDemand.CopySeedDriveJobRequest);
            }

            OnConfigurationChanged();

            // This is intentionally done so client could get result, but we don't wait for core to update status 
            // about outgoing replication (the issue is we only update it, when we get state change notification)
            Task.Factory.StartNew(() => StatusChangedEventHandler(_cachedStatus.GetValue(true)), TaskCreationOptions.LongRunning).IgnoreExceptions();

            _logger.Debug("Finished adding agents for the remote slave core '{0}' ({1}).", DisplayName, Id);

            return result;
        }

        /// <summary>
        /// The remote core counts as available only if it is both reachable and Established. With
        /// useCachedStatus true the cached value is used, for example a cached status that is
        /// reachable but Requested gives false.
        /// </summary>
        public bool IsReplicationAvailable(bool useCachedStatus)
        {
            var pairingStatus = GetPairingStatus(!useCachedStatus);
            return pairingStatus.IsReachable && pairingStatus.State == ReplicationPairingState.Established;
        }

        /// <summary>
        /// Builds the status this core reports about itself. That means the local host name and
        /// version, the license core guid as MappedCoreId, and one entry per replicated agent.
        /// Cluster and parent links and machine flags come from the locally known agent record.
        /// </summary>
        public MasterCorePairingStatus GetMasterCorePairingStatus()
        {
            var replicationLicenseInfo = new ReplicationLicenseInfo { MappedCoreId = LicenseService.CoreGuid };
            var masterCorePairingStatus = new MasterCorePairingStatus
            {
                Status = new ReplicationPairingStatus
                {
                    HostName = CoreMetadataService.GetCurrentBasic().HostName,
                    Version = Version,
                    ReplicationLicenseInfo = replicationLicenseInfo
                }
            };

            var duplicatedAgentsMap = LicenseService.DuplicatedAgentsMap;
            foreach (IRemoteReplicatedSlaveAgent remoteReplicatedSlaveAgent in ReplicatedAgents)
            {
                // Looks up each replicated agent in AgentsProvider.AllKnownAgents by id through
                // its indexer.
                var agent = AgentsProvider.AllKnownAgents[remoteReplicatedSlaveAgent.Id];

                masterCorePairingStatus.Status.Agents.Add(new RemoteCoreAgentInfoStatus
                {
                    IsCluster = agent.IsCluster,
                    ParentClusterAgentId = agent.ParentClusterId,
                    ParentAgentId = agent.ParentAgentId,
                    PairingState = remoteReplicatedSlaveAgent.PairingState,
                    PauseReplication = remoteReplicatedSlaveAgent.IsReplicationPaused,
                    AgentInfo = remoteReplicatedSlaveAgent.AgentInfoAndStatus.AgentInfo,
                    ReplicationMode = remoteReplicatedSlaveAgent.AgentInfoAndStatus.ReplicationMode,
                    SupportRollup = remoteReplicatedSlaveAgent.AgentInfoAndStatus.SupportRollup,
                    MachineFlags = agent.MachineFlags
                });

                // Only agents listed in the license duplicated-agents map get an entry in
                // MappedAgentIdsMap, mapping the old id to the new one.
                Guid newAgentId;
                if (duplicatedAgentsMap.TryGetValue(remoteReplicatedSlaveAgent.Id, out newAgentId))
                {
                    masterCorePairingStatus.Status.ReplicationLicenseInfo.MappedAgentIdsMap.Add(remoteReplicatedSlaveAgent.Id, newAgentId);
                }
            }

            return masterCorePairingStatus;
        }

        /// <summary>
        /// An unknown id throws ArgumentException before anything is removed. The deletion event is
        /// raised only after RemoveAgent returns.
        /// </summary>
        public void DeleteAgent(Guid agentId)
        {
            _logger.Debug("Begin deleting the agent '{0}' from the remote slave core '{1}' ({2}).", agentId, DisplayName, Id);

            IRemoteReplicatedSlaveAgent remoteReplicatedSlaveAgent = FindReplicatedAgentByIdWithVerify(agentId);
            RemoveAgent(remoteReplicatedSlaveAgent);
            EventGenerator.GenerateEvent<DeleteAgentFromRemoteSlaveCoreEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(agentId));

            _logger.Debug("Finished deleting the agent '{0}' from the remote slave core '{1}' ({2}).", agentId, DisplayName, Id);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need it here")]
        public void DeletePairing(bool deleteRecoveryPoints)
        {
            try
            {

                // deleteRecoveryPoints is passed on unchanged to the remote core.
                GetCoreReplicationClient().DeletePairing(deleteRecoveryPoints);
            }
            catch (WCFClientBase.InvalidResponseException e)
            {
                if (e.StatusCode == HttpStatusCode.Forbidden)
                {
                    // This means master deleted the pairing first and now slave cannot find it to delete, so master just need to continue deleting the pairing from its backlog
                    _logger.Debug("The remote slave core '{0}' ({1}) status is 'Forbidden'.", DisplayName, Id);
                }
                else if (e.StatusCode == HttpStatusCode.NotFound)
                {
                    // This means master tried to delete the pairing, but slave service is already gone (done by ReplayShutdown)
                    _logger.Debug("The remote slave core '{0}' ({1}) status is 'Not Found'. Core service status is shutting down.", DisplayName, Id);
                }
                else
                {
                    // Any other HTTP status from the remote core is logged at debug level only.
                    _logger.DebugException(e, "Failed to delete pairing on the remote slave core '{0}' ({1}).", DisplayName, Id);
                }
            }
            catch (Exception e)
            {
                // Non-HTTP failures, such as connection errors, are logged the same way and do not
                // stop the local cleanup below.
                _logger.DebugException(e, "Failed to delete pairing on the remote slave core '{0}' ({1}).", DisplayName, Id);
            }

            foreach (var replicatedAgent in _replicatedAgents.Values.ToArray())
            {
                RemoveAgent(replicatedAgent);
            }
        }

        /// <summary>
        /// Only updates the stored lifetime and raises the configuration-change notification.
        /// Whether the status cache picks up the new lifetime depends on how it reads the
        /// configuration.
        /// </summary>
        public void ChangeCacheLifetime(TimeSpan newCacheLifetime)
        {
            _remoteSlaveCoreConfiguration.CacheLifetime = newCacheLifetime;

            OnConfigurationChanged();
        }

        public RemoteAgentRecoveryPointsInfoCollection GetReplicatedAgentsRecoveryPointsInfo()
        {
            return GetCoreReplicationClient().GetReplicatedAgentsRecoveryPointsInfo();
        }

        /// <summary>
        /// Only the Uri is taken from the request. Because GetCoreReplicationClient reads the Uri
        /// on each call, the next remote call uses the new address.
        /// </summary>
        public void UpdateSettings(UpdateCoreSettingsRequest coreRequest)
        {
            _remoteSlaveCoreConfiguration.Uri = coreRequest.Uri;
            OnConfigurationChanged();
        }

        public ReplicationPolicy GetReplicationPolicy()
        {
            return _remoteSlaveCoreConfiguration.Policy;
        }

        /// <summary>
        /// The configuration is changed and the notification raised before the event, so handlers
        /// of ScheduledReplicationChangedEvent see the new policy.
        /// </summary>
        public void SetReplicationPolicy(ReplicationPolicy policy)
        {
            // update configuration
            _remoteSlaveCoreConfiguration.Policy = policy;

            // notify configuration has changed 
            OnConfigurationChanged();

            // generate event
            EventGenerator.GenerateEvent<ScheduledReplicationChangedEvent, ReplicationEventDetailsInfo>(new ReplicationEventDetailsInfo(_remoteSlaveCoreConfiguration.HostName));

            _logger.Debug("Finished updating the configuration for the host '{0}' ({1}).", _remoteSlaveCoreConfiguration.HostName, _remoteSlaveCoreConfiguration.Id);
        }

        /// <summary>
        /// A new client is created on every call, built from the configuration's current Uri.
        /// </summary>
        public ICoreReplicationClient GetCoreReplicationClient()
        {
            return CoreReplicationClientFactory.Create(_remoteSlaveCoreConfiguration.Uri);
        }

        /// <summary>
        /// Copies the remote core's id, host name, Uri and repository support flag into the
        /// configuration. An Established pairing stays Established, and any other state becomes
        /// Requested.
        /// </summary>
        public void SetPairingDemand(Uri uri, RemoteCoreSummaryInfo coreSummaryInfo)
        {
            _logger.Debug("Start filling pairing demand parameters in the configuration for the host '{0}' ({1}).", coreSummaryInfo.HostName, coreSummaryInfo.Id);

            _remoteSlaveCoreConfiguration.Id = coreSummaryInfo.Id;
            _remoteSlaveCoreConfiguration.HostName = coreSummaryInfo.HostName;
            _remoteSlaveCoreConfiguration.Uri = uri;
            _remoteSlaveCoreConfiguration.IsReplicationOnlyRepositorySupported = coreSummaryInfo.IsReplicationOnlyRepositorySupported;

            // Keeps a live pairing from being downgraded when the demand is repeated.
            if (_remoteSlaveCoreConfiguration.PairingStatus.State != ReplicationPairingState.Established)
            {
                _remoteSlaveCoreConfiguration.PairingStatus.State = ReplicationPairingState.Requested;
            }

            OnConfigurationChanged();

            _logger.Debug("Finished updating the configuration for the host '{0}' ({1}).", coreSummaryInfo.HostName, coreSummaryInfo.Id);
        }

        /// <summary>
        /// Applies the same fields and the same Established-or-Requested state rule as
        /// SetPairingDemand, starting from a pairing request instead of a demand.
        /// </summary>
        public void SetPairingRequest(Uri uri, RemoteCoreSummaryInfo coreSummaryInfo)
        {
            _logger.Debug("Start filling pairing request parameters in the configuration for the host '{0}' ({1}).", coreSummaryInfo.HostName, coreSummaryInfo.Id);

            _remoteSlaveCoreConfiguration.Id = coreSummaryInfo.Id;
            _remoteSlaveCoreConfiguration.HostName = coreSummaryInfo.HostName;
            _remoteSlaveCoreConfiguration.Uri = uri;
            _remoteSlaveCoreConfiguration.IsReplicationOnlyRepositorySupported = coreSummaryInfo.IsReplicationOnlyRepositorySupported;

            if (_remoteSlaveCoreConfiguration.PairingStatus.State != ReplicationPairingState.Established)
            {
                _remoteSlaveCoreConfiguration.PairingStatus.State = ReplicationPairingState.Requested;
            }

            OnConfigurationChanged();

            _logger.Debug("Finished updating the configuration for the host '{0}' ({1}).", coreSummaryInfo.HostName, coreSummaryInfo.Id);
        }

        /// <summary>
        /// Scans a snapshot of the dictionary for the key. Because keys are unique there is at most
        /// one match, and null is returned when none is found.
        /// </summary>
        public IRemoteReplicatedSlaveAgent FindReplicatedAgentById(Guid agentId)
        {
            var matchingAgentInfoStatuses = _replicatedAgents.ToArray().Where(item => item.Key == agentId).ToArray();
            if (matchingAgentInfoStatuses.Any())
            {
                return matchingAgentInfoStatuses.First().Value;
            }

            return null;
        }

        /// <summary>
        /// Reacts only to the announcement that this very core was added: a remote slave core whose
        /// Id equals this Id, while the cache exists and the object is not disposed. It then
        /// subscribes to status changes from the cache.
        /// </summary>
        protected override void CoreAddedToReplicationEventHandler(object sender, RemoteCoreEventArgs remoteCoreEventArgs)
        {
            if (remoteCoreEventArgs == null || remoteCoreEventArgs.Core == null || !(remoteCoreEventArgs.Core is IRemoteSlaveCore) || remoteCoreEventArgs.Core.Id != Id || _cachedStatus == null || _disposed)
            {
                return;
            }

            _cachedStatus.StatusChanged += StatusChangedEventHandler;
        }

        /// <summary>
        /// Releases the status cache and drops the agent dictionary. Members that use
        /// _replicatedAgents afterwards would find it null. The base class is disposed on every
        /// call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                RemoteCoresProvider.CoreAddedToReplication -= CoreAddedToReplicationEventHandler;
                if (_cachedStatus != null)
                {
                    _cachedStatus.StatusChanged -= StatusChangedEventHandler;
                    _cachedStatus.Dispose();
                    _cachedStatus = null;
                }

                _replicatedAgents = null;

                _disposed = true;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// If the agent is already present and Established, the add is skipped with only a debug
        /// log and no event. If it is present in any other state, it is removed first and created
        /// again as Requested.
        /// </summary>
        private void AddReplicatedAgent(ReplicatedAgentRequestBase replicatedAgentRequest, bool isPaused)
        {
            ReplicatedAgentInfo replicatedAgentInfo = replicatedAgentRequest.AgentInfo;
            _logger.Debug("Adding an agent '{0}' ({1}) to the remote slave core '{2}' ({3}).", replicatedAgentInfo.DisplayName, replicatedAgentInfo.Id, DisplayName, Id);

            var remoteReplicatedSlaveAgent = FindReplicatedAgentById(replicatedAgentInfo.Id);
            if (remoteReplicatedSlaveAgent != null)
            {
                if (remoteReplicatedSlaveAgent.PairingState != ReplicationPairingState.Established)
                {
                    // This means we want to add agent we already have and it is not in established state
                    // We need to remove it and add it back again
                    RemoveAgent(remoteReplicatedSlaveAgent);
                }
                else
                {
                    // This means we want to add agent we already have (this should never happen, because GUI doesn't allow it)
                    _logger.Debug("Agent with the same Id '{0}' is already exist on the remote slave core '{1}' ({2}).", remoteReplicatedSlaveAgent.Id, DisplayName, Id);
                    return;
                }
            }

            // New agents always start as Requested with rollup support. The remote core's status
            // later moves them to Established, Rejected or Ignored.
            RemoteCoreAgentInfoStatus remoteReplicatedAgentInfo = new RemoteCoreAgentInfoStatus(replicatedAgentInfo)
                                                                      {
                                                                          PairingState = ReplicationPairingState.Requested,
                                                                          SupportRollup = true,
                                                                          ParentClusterAgentId = replicatedAgentRequest.ParentClusterId,
                                                                          ParentAgentId = replicatedAgentRequest.ParentAgentId
                                                                      };
            try
            {
                // Settings are written before the agent object is created.
                // AddToAgentReplicationSettings throws if the agent already has a setting for this
                // core, which stops the add before the dictionary is touched.
                AddToAgentReplicationSettings(remoteReplicatedAgentInfo, isPaused);
                AddAgent(remoteReplicatedAgentInfo);
                OnConfigurationChanged();
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Failed to add replicated agent '{0}' ({1}) to the remote slave core '{2}' ({3}).", replicatedAgentInfo.DisplayName, replicatedAgentInfo.Id, DisplayName, Id);
                throw;
            }

            // The added event is raised only after settings, agent creation and the configuration
            // notification have all succeeded.
            EventGenerator.GenerateEvent<AddAgentToRemoteSlaveCoreEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(replicatedAgentInfo.Id));
            _logger.Debug("Successfully added the agent '{0}' ({1}) to the remote slave core '{2}' ({3}).", replicatedAgentInfo.DisplayName, replicatedAgentInfo.Id, DisplayName, Id);
        }

        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "oldAgentState", Justification = "That's ok")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need it here")]
        private void StatusChangedEventHandler(ReplicationPairingStatus newStatus)
        {
            // Inside the task, events are raised first, then the stored status is replaced, then
            // each agent is updated, and finally the configuration-change notification is raised.
            Task.Factory.StartNew(() =>
            {
                // Generate request status events
                ReportRequestStatusChangedEvent(newStatus);

                _remoteSlaveCoreConfiguration.PairingStatus = newStatus;
                if (newStatus.State == ReplicationPairingState.Rejected)
                {
                    // When the remote core rejects the pairing, outstanding seed drives for this
                    // core id are abandoned.
                    SeedDriveService.AbandonOutstandingSeedDrivesForSlaveCore(_remoteSlaveCoreConfiguration.Id);
                }

                // Fill in information about the replicated agents' status
                try
                {
                    // Agents are processed from a snapshot, so concurrent adds and removes do not
                    // disturb the loop.
                    var replicatedAgents = _replicatedAgents.Values.ToArray();

                    foreach (var replicatedAgent in replicatedAgents)
                    {
                        ProcessPairingStatusForAgent(replicatedAgent, newStatus);
                    }
                }
                catch (Exception e)
                {
                    _logger.DebugException(e, "Failed to sync replicated agents for the remote slave core '{0}' ({1}).", DisplayName, Id);
                    // Rethrowing faults the task. The continuation below then logs it as an error,
                    // and OnConfigurationChanged is skipped for that update.
                    throw;
                }

                OnConfigurationChanged();
            }).ContinueWith(antecedent => _logger.ErrorException(antecedent.Exception, "Replication pairing state event handler for the remote slave core '{0}' ({1}) has failed.", DisplayName, Id),
                            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously).IgnoreExceptions();
        }

        /// <summary>
        /// The pairing and pause states are captured before the update so the agent's before and
        /// after values can be compared. A state change raises only the state event. Otherwise the
        /// pause state is checked. For example, Requested→Rejected together with a pause flip
        /// raises the rejection event and no pause event.
        /// </summary>
        private void UpdateAgentPairingState(IRemoteReplicatedSlaveAgent agent, ReplicationPairingState state, RemoteCoreAgentInfoStatus agentInfo)
        {
            bool agentPausedState = agent.IsRemoteReplicatedAgentPaused;
            var oldAgentState = agent.PairingState;
            agent.UpdatePairingStateAndInfo(state, agentInfo);
            if (oldAgentState != agent.PairingState)
            {
                ReportReplicatedAgentStatusChangedEvent(agent);
            }
            else
            {
                ReportReplicatedAgentPauseStateChangedEvent(agentInfo, agentPausedState, agent.CoreId);
            }
        }

        /// <summary>
        /// Applies one pairing-status response to one local agent. The pairing-wide state None
        /// changes nothing. Ignored marks every agent Ignored. Otherwise the agent's own entry in
        /// the response decides.
        /// </summary>
        private void ProcessPairingStatusForAgent(IRemoteReplicatedSlaveAgent agent, ReplicationPairingStatus newStatus)
        {
            if (newStatus.State == ReplicationPairingState.None)
            {
                // this means that the new status was a general case where we don't want to do anything in a case as this
            }
            else
            {
                // The agent's own entry is matched by agent id, and it is null when the remote
                // core left the agent out.
                var agentInfo = newStatus.Agents.FirstOrDefault(x => x.AgentInfo.Id == agent.Id);

                if (newStatus.State == ReplicationPairingState.Ignored)
                {
                    // If the whole pairing is ignored, then all agents being ignored. This happens when replica is deleted      
                    UpdateAgentPairingState(agent, newStatus.State, null);
                }
                else if (agentInfo != null)
                {
                    // We have to update the agent anyway, even if the replication state didn't change, for cases of upgraded core that didn't have agent information
                    UpdateAgentPairingState(agent, newStatus.State, agentInfo);

                    // if we changed state to established and the request for force replication was true we need to start adding the replicated agents
                    if (agentInfo.RequestForceReplication)
                    {
                        // The special logic of Resume Replication from UI as far as the initial replication goes is to only try and replicate missing Disk Images
                        agent.AddToReplicationQueue(true, agentInfo.RequestForceFixOrphansReplication, null);
                    }
                }
                else
                {
                    // A missing entry matters only for an agent still in Requested. Agents in any
                    // other state keep their current state.
                    _logger.Warn("Agent '{0}' ({1}) was not included in the pairing status response from the remote slave core '{2}' ({3})", agent.DisplayName, agent.Id, DisplayName, Id);
                    if (agent.PairingState != ReplicationPairingState.Requested)
                    {
                        return;
                    }

                    // If the agent was in Requested state, and because it was not part of the response from the slave, a request has been rejected
                    _logger.Warn("Agent '{0}' ({1}) was not added to replication on the remote slave core '{2}' ({3})", agent.DisplayName, agent.Id, DisplayName, Id);
                    // A Requested agent missing from the response is taken as refused and set to
                    // Rejected, which raises the denied event.
                    UpdateAgentPairingState(agent, ReplicationPairingState.Rejected, null);
                }
            }
        }

        /// <summary>
        /// Adds the agents one at a time. The first failure stops the loop and leaves the earlier
        /// agents added.
        /// </summary>
        private void AddReplicatedAgents(IEnumerable<ReplicatedAgentRequestBase> agentsCollection, bool isPaused)
        {
            foreach (var replicatedAgentRequest in agentsCollection)
            {
                AddReplicatedAgent(replicatedAgentRequest, isPaused);
            }
        }

        /// <summary>
        /// Creates the agent object through the factory and registers it under its id. If the id is
        /// already a key, TryAdd returns false and the existing entry stays.
        /// </summary>
        private void AddAgent(RemoteCoreAgentInfoStatus agentPairing)
        {
            // The agent id is checked against the locally known agents before the replicated agent
            // object is created.
            AgentsProvider.AllKnownAgents.CheckExists(agentPairing.AgentInfo.Id);
            IRemoteReplicatedSlaveAgent remoteReplicatedSlaveAgent = RemoteReplicatedSlaveAgentFactory.Create(this, agentPairing);
            _replicatedAgents.TryAdd(remoteReplicatedSlaveAgent.Id, remoteReplicatedSlaveAgent);

            string hostName = RemoteSlaveCoreConfiguration.HostName;
            Guid slaveCoreId = RemoteSlaveCoreConfiguration.Id;
            _logger.Debug("Successfully added agent '{0}' ({1}) to the remote slave core '{2}' ({3}).", remoteReplicatedSlaveAgent.DisplayName, remoteReplicatedSlaveAgent.Id, hostName, slaveCoreId);
        }

        /// <summary>
        /// Cancellation comes first so that no outgoing replication or backup job is still running
        /// for the agent. Each cancel is waited on for at most DefaultCancelingWaitTimeout.
        /// </summary>
        private void RemoveAgent(IRemoteReplicatedSlaveAgent agent)
        {
            if (agent == null)
            {
                throw new ArgumentNullException("agent", ReplicationLocalization.AgentIsNull);
            }

            // If for some reason there is still a job running, we should cancel it
            AgentJobsCanceler.CancelOutgoingReplicationJobsForAgentWithId(agent.Id, Id).Wait(AgentJobsCanceler.DefaultCancelingWaitTimeout);
            AgentJobsCanceler.CancelBackupJobsForAgentWithId(agent.Id, Id).Wait(AgentJobsCanceler.DefaultCancelingWaitTimeout);
           
            try
            {
                IRemoteReplicatedSlaveAgent removedAgent;
                // The agent is removed from the dictionary before Delete runs. If Delete then
                // fails with anything other than ArgumentException, the agent is already gone from
                // this core's list when the exception is rethrown.
                _replicatedAgents.TryRemove(agent.Id, out removedAgent);
                try
                {
                    agent.Delete();
                }
                catch (ArgumentException)
                {
                    // This can fail if agent was already deleted (for example if Replay service was shutting down or something else)
                    // We still want to continue, to remove it from the pairing configuration so we ignore this exception
                }
            }
            catch (Exception e)
            {
                string hostName = RemoteSlaveCoreConfiguration.HostName;
                Guid slaveCoreId = RemoteSlaveCoreConfiguration.Id;
                _logger.DebugException(e, "Failed to remove replicated agent '{0}' ({1}) from the remote slave core '{2}' ({3}).", agent.DisplayName, agent.Id, hostName, slaveCoreId);
                throw;
            }

            _logger.Debug("Successfully deleted agent '{0}' ({1}) from the remote slave core '{2}' ({3}).", agent.DisplayName, agent.Id, DisplayName, Id);
        }

        /// <summary>
        /// Rebuilds the agent objects at start-up from the agents' own stored settings. It includes
        /// every known agent that has a setting for this core id, and uses the pairing state
        /// recorded in that setting.
        /// </summary>
        private void CreateAgentsFromConfiguration()
        {
            // If we couldn't get cached one for some reason (like in fresh install), we need to get it
            ReplicationPairingStatus pairingStatus = GetPairingStatus(false);

            // In case file contains replicated agent set which is not part of configuration yet, we make them as Requested pairing
            var replicatedAgents = from agent in AgentsProvider.AllKnownAgents.Values
                                   select new
                                              {
                                                  // Agents with no replication settings are dropped by
                                                  // the where clause that follows.
                                                  agent,
                                                  setting = agent.Configuration.ReplicationSettings.Get()
                                              }
                                   into a
                                   where a.setting != null
                                   select new { a, agentRemoteSlaveCoreSetting = FindAgentRemoteSlaveCoreSetting(a.setting) }
                                   into c
                                   select new
                                              {
                                                  // Agents without a setting for this core are
                                                  // filtered out just after this step.
                                                  // FindAgentRemoteSlaveCoreSetting uses
                                                  // SingleOrDefault, so two settings for the same core
                                                  // id would throw.
                                                  c,
                                                  agentInfoStatus = pairingStatus.Agents.FirstOrDefault(x => x.AgentInfo.Id == c.a.agent.Id)
                                              }
                                   into d
                                   where d.c.agentRemoteSlaveCoreSetting != null
                                   select new RemoteCoreAgentInfoStatus
                                              {
                                                  // Only the name and id are filled in from the local
                                                  // agent. An agent missing from the pairing status
                                                  // falls back to FileReplication mode.
                                                  AgentInfo = new ReplicatedAgentInfo
                                                                  {
                                                                      DisplayName = d.c.a.agent.DisplayName,
                                                                      Id = d.c.a.agent.Id
                                                                  },
                                                  PairingState = d.c.agentRemoteSlaveCoreSetting.AgentPairingState,
                                                  SupportRollup = true,
                                                  ReplicationMode = d.agentInfoStatus == null ? Core.Contracts.Replication.ReplicationMode.FileReplication : d.agentInfoStatus.ReplicationMode,
                                                  ParentClusterAgentId = d.c.a.agent.ParentClusterId,
                                                  ParentAgentId = d.c.a.agent.ParentAgentId,
                                              };

            // The query is deferred, so the settings are read here, while the loop runs.
            foreach (var replicatedAgent in replicatedAgents)
            {
                //  Add replicated agents
                AddAgent(replicatedAgent);
            }
        }

        /// <summary>
        /// Read-modify-write of the agent's replication settings. It appends one entry for this
        /// core with the given pairing state and pause flag, then writes the whole settings object
        /// back with Set.
        /// </summary>
        private void AddToAgentReplicationSettings(RemoteCoreAgentInfoStatus agentInfoStatus, bool isPaused)
        {
            // The agent record is fetched from AgentsProvider.AllKnownAgents by its id through the
            // indexer.
            var agent = AgentsProvider.AllKnownAgents[agentInfoStatus.AgentInfo.Id];

            // Add to agent pairing settings
            var agentReplicationSettings = agent.Configuration.ReplicationSettings.Get();
            AgentRemoteSlaveCoreSetting agentRemoteSlaveCoreSetting = FindAgentRemoteSlaveCoreSetting(agentReplicationSettings);
            if (agentRemoteSlaveCoreSetting != null)
            {
                throw new ArgumentException(SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.ThisAgentIsAlreadyReplicatedToRemoteSlaveCore, agentInfoStatus.AgentInfo.Id, agentRemoteSlaveCoreSetting.RemoteSlaveCoreId));
            }

            agentReplicationSettings.AgentRemoteSlaveCoreSettings.Add(new AgentRemoteSlaveCoreSetting
                                                                          {
                                                                              AgentPairingState = agentInfoStatus.PairingState,
                                                                              RemoteSlaveCoreId = Id,
                                                                              DisplayName = agentInfoStatus.AgentInfo.DisplayName,
                                                                              PauseReplication = isPaused
                                                                          });
            agent.Configuration.ReplicationSettings.Set(agentReplicationSettings);
        }

        /// <summary>
        /// Returns the single setting that points at this core, or null. More than one matching
        /// setting makes SingleOrDefault throw InvalidOperationException.
        /// </summary>
        private AgentRemoteSlaveCoreSetting FindAgentRemoteSlaveCoreSetting(AgentReplicationSettings replicationSettings)
        {
            return replicationSettings.AgentRemoteSlaveCoreSettings.SingleOrDefault(x => x.RemoteSlaveCoreId == Id);
        }

        /// <summary>
        /// Compares the stored old state with the incoming one. For example, stored Requested with
        /// new Established raises the granted event, and stored Established with new Deleted raises
        /// the deleted event. Transitions not listed, such as Established to Rejected, raise
        /// nothing.
        /// </summary>
        private void ReportRequestStatusChangedEvent(ReplicationPairingStatus newStatus)
        {
            // Report about change in status of requested pairing
            // used _remoteCoreConfiguration only so that in the future, if the Core's status changes we will still have these events
            if (_remoteSlaveCoreConfiguration.PairingStatus.State == ReplicationPairingState.Requested && newStatus.State == ReplicationPairingState.Established)
            {
                EventGenerator.GenerateEvent<ReplicationRequestGrantedByRemoteSlaveCoreEvent, RemoteSlaveCoreEventDetailsInfo>(new RemoteSlaveCoreEventDetailsInfo(Id));
            }

            if (_remoteSlaveCoreConfiguration.PairingStatus.State == ReplicationPairingState.Requested && newStatus.State == ReplicationPairingState.Rejected)
            {
                EventGenerator.GenerateEvent<ReplicationRequestDeniedByRemoteSlaveCoreEvent, RemoteSlaveCoreEventDetailsInfo>(new RemoteSlaveCoreEventDetailsInfo(Id));
            }

            if (_remoteSlaveCoreConfiguration.PairingStatus.State == ReplicationPairingState.Requested && newStatus.State == ReplicationPairingState.Ignored)
            {
                EventGenerator.GenerateEvent<ReplicationRequestIgnoredByRemoteSlaveCoreEvent, RemoteSlaveCoreEventDetailsInfo>(new RemoteSlaveCoreEventDetailsInfo(Id));
            }

            if ((_remoteSlaveCoreConfiguration.PairingStatus.State == ReplicationPairingState.Established || _remoteSlaveCoreConfiguration.PairingStatus.State == ReplicationPairingState.Requested) && newStatus.State == ReplicationPairingState.Deleted)
            {
                EventGenerator.GenerateEvent<ReplicationDeletedByRemoteSlaveCoreEvent, RemoteSlaveCoreEventDetailsInfo>(new RemoteSlaveCoreEventDetailsInfo(Id));
            }

            // Report change in IsReachable state
            if (_remoteSlaveCoreConfiguration.PairingStatus.IsReachable != newStatus.IsReachable)
            {
                EventGenerator.GenerateEvent<ReplicationSlaveIsReachableChangedEvent, RemoteSlaveCoreEventDetailsInfo>(new RemoteSlaveCoreEventDetailsInfo(Id));
            }
        }

        /// <summary>
        /// Only the terminal states Deleted, Rejected and Ignored produce events. Established or
        /// Requested agents raise none. A null agent throws.
        /// </summary>
        private void ReportReplicatedAgentStatusChangedEvent(IRemoteReplicatedSlaveAgent slaveAgent)
        {
            if (slaveAgent != null)
            {
                // Report about change in the status of replication
                if (slaveAgent.PairingState == ReplicationPairingState.Deleted)
                {
                    EventGenerator.GenerateEvent<DeleteAgentFromRemoteSlaveCoreEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(slaveAgent.Id) { RemoteSlaveCoreId = slaveAgent.CoreId });
                }

                if (slaveAgent.PairingState == ReplicationPairingState.Rejected)
                {
                    EventGenerator.GenerateEvent<AddingAgentToRemoteSlaveCoreDeniedEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(slaveAgent.Id) { RemoteSlaveCoreId = slaveAgent.CoreId });
                }

                if (slaveAgent.PairingState == ReplicationPairingState.Ignored)
                {
                    EventGenerator.GenerateEvent<AddingAgentToRemoteSlaveCoreIgnoredEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(slaveAgent.Id) { RemoteSlaveCoreId = slaveAgent.CoreId });
                }
            }
            else
            {
                throw new ArgumentNullException("slaveAgent", ReplicationLocalization.AgentIsNull);
            }
        }

        /// <summary>
        /// Raises paused for a false→true change and resumed for true→false, and nothing when the
        /// value is unchanged. A null agentInfo, passed for Ignored and Rejected updates, raises
        /// nothing.
        /// </summary>
        private void ReportReplicatedAgentPauseStateChangedEvent(RemoteCoreAgentInfoStatus agent, bool oldAgentPausedState, Guid coreId)
        {
            if (agent != null)
            {
                // Report about change in the pause state of replication
                if (oldAgentPausedState != agent.PauseReplication)
                {
                    if (oldAgentPausedState == false && agent.PauseReplication)
                    {
                        EventGenerator.GenerateEvent<AgentReplicationPausedByRemoteCoreEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(agent.AgentInfo.Id, coreId));
                    }
                    else
                    {
                        EventGenerator.GenerateEvent<AgentReplicationResumedByRemoteCoreEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(agent.AgentInfo.Id, coreId));
                    }
                }
            }
        }

        /// <summary>
        /// Sends the demand to the remote core through a new client.
        /// </summary>
        private void AddAgentsByDemandRemote(AddAgentsDemand addAgentsDemand)
        {
            GetCoreReplicationClient().AddAgentsByDemand(addAgentsDemand);
        }

        /// <summary>
        /// Sends the request to the remote core through a new client.
        /// </summary>
        private void AddAgentsByRequestRemote(AddAgentsRequest addAgentsRequest)
        {
            GetCoreReplicationClient().AddAgentsByRequest(addAgentsRequest);
        }

        /// <summary>
        /// Asks the remote core to check the demand before anything is changed locally.
        /// </summary>
        private void VerifyAddAgentsByDemandRemote(AddAgentsDemand addAgentsDemand)
        {
            GetCoreReplicationClient().VerifyAddAgentsByDemand(addAgentsDemand);
        }
    }
}
