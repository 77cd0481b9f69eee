namespace Replay.Core.Implementation.Metadata.Cache
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.Caching;
    using System.Threading;
    using System.Threading.Tasks;


    using Replay.Common.Contracts.Cache;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Implementation.Cache;
    using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Agents.Cache;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.Events.EventDefinitions.Metadata;
    using Replay.Core.Contracts.HyperV;
    using Replay.Core.Contracts.HyperV.Agents;
    using Replay.Core.Contracts.Metadata.Cache;
    using Replay.Core.Contracts.Utilities;
    using Replay.Core.Implementation.Agents;
    using Replay.Logging;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Implementation.Services;

    using WCFClientBase;

    /// <summary>
    /// Service for storing and updating cached metadata.
    /// </summary>
    [SuppressMessage(
        "Microsoft.Maintainability",
        "CA1506:AvoidExcessiveClassCoupling",
        Justification = "Appeared after migration to latest CA")]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "No sense to override the base class Dispose.")]
    public class MetadataCacheService : ConfigurableService<MetadataCacheServiceConfiguration>, IMetadataCacheService
    {
        /// <summary>
        /// Name of service in configuration file
        /// </summary>
        private const string ServiceConfigurationName = "MetadataCacheService";

        /// <summary>
        /// Factory for cache policies.
        /// </summary>
        private readonly IPolicyFactory _policyFactory;

        /// <summary>
        /// Agents storage instance.
        /// </summary>
        private readonly IAgentsStorage _agentsStorage;

        /// <summary>
        /// Generator of agent events.
        /// </summary>
        private readonly IEventGenerator _eventGenerator;

        /// <summary>
        /// Мapping of agent ids update metadata tasks.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Task<AgentMetadataCacheEntry>> _agentIdUpdateMetadataTaskMap =
            new ConcurrentDictionary<Guid, Task<AgentMetadataCacheEntry>>();

        /// <summary>
        /// Core metadata service instance.
        /// </summary>
        private readonly ICoreMetadataService _coreMetadataService;

        /// <summary>
        /// Service for obtaining agent information from cache if needed.
        /// </summary>
        private readonly IAgentCacheService _agentCacheService;

        /// <summary>
        /// Agent service event providers instance.
        /// </summary>
        private readonly IAgentsServiceEventsProvider _agentsServiceEventsProvider;

        /// <summary>
        /// Task of service initialization.
        /// </summary>
        private Task _serviceInitializationTask;

        /// <summary>
        /// Task of agents cache initialization.
        /// </summary>
        private Task _agentsCacheInitializationTask;

        /// <summary>
        /// Service initialization task lock object.
        /// </summary>
        private readonly object _serviceInitializationTaskLock = new object();

        /// <summary>
        /// Agents cache initialization task lock object.
        /// </summary>
        private readonly object _agentsCacheInitializationTaskLock = new object();

        /// <summary>
        /// Instance of task factory for concurrency limited environment.
        /// </summary>
        private readonly TaskFactory<AgentMetadataCacheEntry> _taskFactory = new TaskFactory<AgentMetadataCacheEntry>(
            CancellationToken.None,
            TaskCreationOptions.PreferFairness,
            TaskContinuationOptions.None,
            new System.Threading.Tasks.Schedulers.LimitedConcurrencyLevelTaskScheduler(
                Environment.ProcessorCount));

        /// <summary>
        /// Metadata cache service instance logger.
        /// </summary>
        private static readonly ILogger
            _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Whether periodic metadata cache updates are enabled.
        /// </summary>
        private bool _isMetadataCacheUpdateEnabled = true;

        /// <summary>
        /// Timestamp of previous scheduled update.
        /// </summary>
        private DateTime _previousUpdateDateTime = DateTime.UtcNow;

        /// <summary>
        /// Set once disposing starts, so that the wait for the agents to load ends.
        /// </summary>
        private volatile bool _isDisposing;

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataCacheService"/> class.
        /// </summary>
        /// <param name="configurationService">
        /// Configuration service instance.
        /// </param>
        /// <param name="policyFactory">
        /// Factory for the cache policies.
        /// </param>
        /// <param name="agentsStorage">
        /// Agents storage instance.
        /// </param>
        /// <param name="eventGenerator">Generator of agent events.</param>
        /// <param name="coreMetadataService">Core metadata service instance.</param>
        /// <param name="agentsServiceEventsProvider">Agent service event providers instance.</param>
        /// <param name="agentCacheService">Agent Cache Service instance.</param>
        public MetadataCacheService(
            IConfigurationService configurationService,
            IPolicyFactory policyFactory,
            IAgentsStorage agentsStorage,
            IEventGenerator eventGenerator,
            ICoreMetadataService coreMetadataService,
            IAgentsServiceEventsProvider agentsServiceEventsProvider,
            IAgentCacheService agentCacheService)
            : base(configurationService, ServiceConfigurationName, true)
        {
            _policyFactory = policyFactory;
            _agentsStorage = agentsStorage;
            _eventGenerator = eventGenerator;
            _agentCacheService = agentCacheService;
            _coreMetadataService = coreMetadataService;
            _agentsServiceEventsProvider = agentsServiceEventsProvider;
        }

        /// <summary>
        /// Event notification that agent metadata has changed.
        /// </summary>
        public event EventHandler<MetadataCacheServiceEventArgs> MetadataChanged;

        /// <summary>
        /// Event notification that agent metadata cache has been updated.
        /// </summary>
        public event EventHandler<MetadataCacheServiceEventArgs> MetadataCacheUpdated;

        /// <summary>
        /// Event notification that agent metadata cache hasn't been updated because protected agent is not available.
        /// </summary>
        public event EventHandler<MetadataCacheServiceEventArgs> MetadataCacheUpdateFailed;

        /// <summary>
        /// Event notification that agent metadata cache updating is started.
        /// </summary>
        public event EventHandler<MetadataCacheServiceEventArgs> MetadataCacheUpdating;

        /// <summary>
        /// Gets or sets an instance of the background task service.
        /// </summary>
        [ExternalDependency]
        public IBackgroundJobService BackgroundJobService { get; set; }

        /// <summary>
        /// Gets main text of reason to cancel metadata udpate.
        /// </summary>
        private static string TimeoutReason
        {
            get
            {
                return MetadataLocalization.MetadataCaptureFromAgentHasFailed + Environment.NewLine +
                    MetadataLocalization.ThisErrorCouldBeCausedByOneOfTheFollowing + Environment.NewLine +
                    MetadataLocalization.HardwareComplexityInSystem + Environment.NewLine +
                    MetadataLocalization.TheResourceIntensiveTasksAreRunningInSystem;
            }
        }

        /// <summary>
        /// Gets the task of service initialization.
        /// </summary>
        private Task ServiceInitializationTask
        {
            get
            {
                return ServiceInitializationTaskInternal();
            }
        }

        /// <summary>
        /// Gets the task of agents cache initialization.
        /// </summary>
        private Task AgentsCacheInitializationTask
        {
            get
            {
                return AgentsCacheInitializationTaskInternal();
            }
        }

        /// <summary>
        /// Check for initialization and initialize if need.
        /// </summary>
        public override void Initialize()
        {
            // Only initialize service.
            // Core processing like cache updating will be started automatically
            // after services' initialization.
            ServiceInitializationTaskInternal();
            // Starts both initializations without waiting. The agents cache one itself waits for
            // service initialization.
            AgentsCacheInitializationTaskInternal();
        }

        /// <summary>
        /// Gets metadata from cache or ask it from Core.
        /// </summary>
        /// <returns>Core metadata if receives successfully, otherwise null.</returns>
        public CoreMetadata GetCoreMetadata()
        {
            // Wait for initialization is complete.
            ServiceInitializationTask.Wait();

            var result = (CoreMetadata)MemoryCache.Default.Get(GetCoreMetadataCacheKey());

            // Concurrent misses may each fetch synchronously, and the last Set wins. The stored
            // policy refreshes the value every CoreMetadataUpdatePeriod.
            if (result == null)
            {
                // Get metadata synchronously.
                result = _coreMetadataService.GetCurrent(CancellationToken.None);

                // Set the cache with cache policy.
                MemoryCache.Default.Set(
                    GetCoreMetadataCacheKey(),
                    result,
                    CreateCacheItemPolicyForCore());
            }

            return result;
        }

        /// <summary>
        /// Updates core metadata cache with specified metadata
        /// </summary>
        /// <param name="metadata">Core metadata</param>
        public void UpdateCoreMetadataCache(CoreMetadata metadata)
        {
            ServiceInitializationTask.Wait();
            MemoryCache.Default.Set(GetCoreMetadataCacheKey(), metadata, CreateCacheItemPolicyForCore());
        }

        /// <summary>
        /// Gets core summary from cache or ask it from Core.
        /// </summary>
        /// <returns>Core summary metadata if receives successfully, otherwise null.</returns>
        public CoreSummaryMetadata GetCoreSummaryMetadata()
        {
            // Wait for initialization is complete.
            ServiceInitializationTask.Wait();

            var metadata = GetCoreMetadata();

            return new CoreSummaryMetadata
                {
                    HostName = metadata.HostName,
                    PhysicalMemory = metadata.PhysicalMemory,
                    Volumes = metadata.Volumes,
                    Disks = metadata.Disks,
                    OSVersion = metadata.OSVersion,
                    OSArchitecture = metadata.OSArchitecture,
                    OSPath = metadata.OSPath,
                    OSSupportsDeduplication = metadata.OSSupportsDeduplication,
                    IsSingleInstanceStorageSupported = metadata.IsSingleInstanceStorageSupported,
                    VirtualMachineType = metadata.VirtualMachineType
                };
        }

        /// <summary>
        /// Gets agent metadata from cache or ask it from agent.
        /// </summary>
        /// <param name="agentId">
        /// Id of agent.
        /// </param>
        /// <param name="wait">Whether to wait for the update if data is missing. True by default.</param>
        /// <returns>
        /// Agent metadata if receives successfully, otherwise null.
        /// </returns>
        public AgentMetadata GetAgentMetadata(Guid agentId, bool wait = true)
        {
            // Wait for initialization is complete.
            ServiceInitializationTask.Wait();
            // Blocks until the startup refresh has been queued, which may take up to 15 minutes
            // while agents load.
            AgentsCacheInitializationTask.Wait();

            // Get the metadata from the cache. MemoryCache is threadsafe.
            var metadataCacheEntry = MemoryCache.Default.Get(GetAgentMetadataCacheKey(agentId)) as AgentMetadataCacheEntry;

            // Check asynchronous agent metadata refreshing failures due to cache item removing
            if (wait && (metadataCacheEntry == null || metadataCacheEntry.AgentMetadata == null))
            {
                // Waits for an update in flight and reads again. If that update failed and nothing
                // was cached, the result stays null.
                WaitForAgentMetadataUpdateTask(agentId);
                metadataCacheEntry = MemoryCache.Default.Get(GetAgentMetadataCacheKey(agentId)) as AgentMetadataCacheEntry;
            }

            // With wait false, a missing entry gives null without waiting.
            return metadataCacheEntry != null ? metadataCacheEntry.AgentMetadata : null;
        }

        /// <summary>
        /// Gets agent summary metadata from cache or ask agent.
        /// </summary>
        /// <param name="agentId">Id of agent</param>
        /// <param name="wait">Whether to wait for the update if data is missing. True by default.</param>
        /// <returns>
        /// Agent summary metadata if receives successfully, otherwise null.
        /// </returns>
        public AgentSummaryMetadata GetAgentSummaryMetadata(Guid agentId, bool wait = true)
        {
            var metadata = GetAgentMetadata(agentId, wait);
            if (metadata == null)
            {
                return null;
            }

            // The summary always carries a SQL summary, empty when the agent has no SQL metadata.
            // An unknown cluster flag becomes false.
            var sqlSummaryMetadata = new Replay.Common.Contracts.Metadata.Sql.SqlSummaryMetadata();

            if (metadata.SqlMetadata != null)
            {
                foreach (var instanceSummary in metadata.SqlMetadata.Instances)
                {
                    sqlSummaryMetadata.Instances.Add(
                        new Replay.Common.Contracts.Metadata.Sql.InstanceSummary
                        {
                            Name = instanceSummary.Name,
                            Version = instanceSummary.Version,
                            IsRunning = instanceSummary.IsRunning,
                            IsClustered = instanceSummary.IsCluster.GetValueOrDefault()
                        });
                }
            }

            return new AgentSummaryMetadata
            {
                AgentId = metadata.AgentId,
                HostName = metadata.HostName,
                PhysicalMemory = metadata.PhysicalMemory,
                Volumes = metadata.Volumes,
                Disks = metadata.Disks,
                OSVersion = metadata.OSVersion,
                OSArchitecture = metadata.OSArchitecture,
                OSPath = metadata.OSPath,
                ExchangeMetadata = metadata.ExchangeMetadata,
                SqlSummaryMetadata = sqlSummaryMetadata,
                ClusterMetadata = metadata.ClusterMetadata,
                EsxServerMetadata = metadata.EsxServerMetadata,
                HyperVServerMetadata = metadata.HyperVServerMetadata
            };
        }

        /// <summary>
        /// Forces metadata cache to be updated and sets it as current asynchronously.
        /// </summary>
        /// <param name="agentId">Id of agent.</param>
        /// <param name="ignoreCurrentlyRunningUpdate">True to run update regardless isUpdateRunning check.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to emulate Task from synchronous method call")]
        public void ForceAgentMetadataCacheUpdate(Guid agentId, bool ignoreCurrentlyRunningUpdate = false)
        {
            ServiceInitializationTask.Wait();
            AgentsCacheInitializationTask.Wait();

            IAgent agent;
            if (_agentsStorage.AllKnownAgents.TryGetValue(agentId, out agent))
            {
                // Decided before waiting. If an update was already in flight, this call only waits
                // for it and starts nothing.
                var performsUpdate = ignoreCurrentlyRunningUpdate || !IsUpdateAgentMetadataTaskRunning(agent.Id);

                // Also waits when it will update, so the new run never overlaps the running one,
                // even with ignoreCurrentlyRunningUpdate set.
                WaitForAgentMetadataUpdateTask(agentId);

                if (performsUpdate)
                {
                    // While we are waiting for the task being completed additional call could already have requested it
                    // and should wait the same task.
                    OnMetadataUpdating(agent);
                    // Runs on the caller's thread. The forced-refresh event is generated
                    // afterwards whether the fetch succeeded or not, and forced failures raise no
                    // MetadataCacheUpdateFailed.
                    TryUpdateMetadata(agent, true);
                    _eventGenerator.GenerateEvent<RefreshMetadataForcedEvent, MetadataEventDetailsInfo>(
                        new MetadataEventDetailsInfo(agent.Id));
                }
            }
            else
            {
                _logger.Warn("Cannot force metadata cache update for agent {0}: agent with given id hasn't been found", agentId);
            }
        }

        /// <summary>
        /// Gathers metadata cache for oracle in queue
        /// </summary>
        /// <param name="agentId">Id of agent.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to emulate Task from synchronous method call")]
        public void ForceAgentOracleMetadataCacheUpdate(Guid agentId)
        {
            ServiceInitializationTask.Wait();
            AgentsCacheInitializationTask.Wait();

            if (_agentsStorage.AllKnownAgents.TryGetValue(agentId, out var agent))
            {
                // Unlike the full refresh, a running update is not followed by an Oracle refresh
                // here. The caller only waits for it, and no event is generated.
                if (!IsUpdateAgentMetadataTaskRunning(agent.Id))
                {
                    OnMetadataUpdating(agent);
                    TryUpdateOracleMetadata(agent);
                    _eventGenerator.GenerateEvent<RefreshOracleMetadataForcedEvent, MetadataEventDetailsInfo>(
                        new MetadataEventDetailsInfo(agent.Id));
                }
                else
                {
                    WaitForAgentMetadataUpdateTask(agentId);
                }
            }
            else
            {
                _logger.Warn("Cannot force Oracle metadata cache update for agent {0}: agent with given id hasn't been found", agentId);
            }
        }

        /// <summary>
        /// Forces metadata cache to be updated and sets it as current asynchronously for multiple agents.
        /// </summary>
        /// <param name="agentIds">Id of agent.</param>
        public void ForceAgentsMetadataCacheUpdate(AgentIdsCollection agentIds)
        {
            // Each id blocks on its own forced update, and updates already running are not
            // restarted.
            agentIds.AsParallel().ForEach(id => ForceAgentMetadataCacheUpdate(id));
        }

        /// <summary>
        /// Forces metadata cache to be updated and sets it as current asynchronously.
        /// </summary>
        /// <param name="agentId">Id of agent.</param>
        /// <returns>Task</returns>
        public Task StartAgentMetadataCacheUpdate(Guid agentId)
        {
            // Runs on the default scheduler. The returned task completes without faulting even if
            // the forced update fails.
            return Task.Factory.StartNew(
                () => this.ForceAgentMetadataCacheUpdate(agentId)).IgnoreExceptions();
        }

        /// <summary>
        /// Gets an error from the agent connection attempts.
        /// </summary>
        /// <param name="agentId">The agent's ID.</param>
        /// <param name="forceConnectionCheck">If true updates latest connection check and returns its result.</param>
        /// <returns>An exception from agent subsystem in case of connection error occurred, otherwise null.</returns>
        public Exception GetAgentConnectionError(Guid agentId, bool forceConnectionCheck = true)
        {
            AgentConnectionErrorCacheEntry connectionErrorCacheEntry;
            if (forceConnectionCheck)
            {
                // ForceAgentConnectionCheck never returns null, so the error can be read directly.
                // It also refreshes the cached entry.
                connectionErrorCacheEntry = ForceAgentConnectionCheck(agentId);
                return connectionErrorCacheEntry.ConnectionError;
            }

            connectionErrorCacheEntry = MemoryCache.Default.Get(GetAgentConnectionErrorCacheKey(agentId)) as AgentConnectionErrorCacheEntry;
            return connectionErrorCacheEntry != null ? connectionErrorCacheEntry.ConnectionError : null;
        }

        /// <summary>
        /// Stops periodical metadata refresh.
        /// </summary>
        public void StopMetadataCacheUpdate()
        {
            // Affects only scheduled refreshes through the policy callback; forced updates still
            // run.
            _isMetadataCacheUpdateEnabled = false;
        }

        /// <summary>
        /// Wait for the agent metadata update task
        /// </summary>
        /// <param name="agentId">Referenced agent id</param>
        public void WaitForAgentMetadataUpdateTask(Guid agentId)
        {
            var task = GetAgentMetadataUpdateTaskOrDefault(agentId);
            if (task == null)
            {
                return;
            }

            // Waiting on the task that is running this very code would block forever. Only tasks
            // started by StartUpdateAgentMetadataCacheEntry execute code, so only they can match
            // here; TaskCompletionSource tasks never run anything.
            if (Task.CurrentId != null && Task.CurrentId == task.Id)
            {
                _logger.Error("Attempting to wait for metadata update task from the metadata update task.  This would inevitably cause a deadlock");
                throw new InvalidOperationException(MetadataLocalization.InvalidAttemptToAccessCachedAgentMetadataFromUpdateTask);
            }

            task.WaitForCompletionStatus();
        }

        public void ForceSharedVhdxMetadataCacheUpdate(Guid clusterAgentId)
        {
            if (_agentsStorage.HyperVClusterAgents.TryGetValue(clusterAgentId, out var clusterAgent))
            {
                // Ids that are not Hyper-V cluster agents are ignored without logging.
                BackgroundJobService.PushJobToStart(
                    new UpdateSharedVhdxMetadataJobRequest
                    {
                        AgentIds = new AgentIdsCollection { clusterAgentId },
                        ClusterName = clusterAgent.DisplayName
                    });
            }
        }

        /// <summary>
        /// Disposes an instance of the <see cref="MetadataCacheService"/> class.
        /// </summary>
        /// <param name="disposing">Disposing managed and unmanaged resource.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _isDisposing = true;
                RemoveCoreMetadataFromCache();

                // Waits for initialization to finish before disposing its task. Core metadata is
                // removed from the cache first.
                if (_serviceInitializationTask != null)
                {
                    _serviceInitializationTask.Wait();
                    _serviceInitializationTask.Dispose();
                    _serviceInitializationTask = null;
                }

                if (_agentsCacheInitializationTask != null)
                {
                    _agentsCacheInitializationTask.Wait();
                    _agentsCacheInitializationTask.Dispose();
                    _agentsCacheInitializationTask = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Applies configuration.
        /// </summary>
        /// <param name="oldConfiguration">
        /// Old configuration.
        /// </param>
        /// <param name="newConfiguration">
        /// New configuration.
        /// </param>
        protected override void ApplyConfiguration(
            MetadataCacheServiceConfiguration oldConfiguration,
            MetadataCacheServiceConfiguration newConfiguration)
        {
        }

        /// <summary>
        /// Force checks connection to agent.
        /// </summary>
        /// <param name="agentId">The agent's id.</param>
        /// <returns>An exception from agent subsystem in case of connection error occurred, otherwise null.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all")]
        private AgentConnectionErrorCacheEntry ForceAgentConnectionCheck(Guid agentId)
        {
            var result = new AgentConnectionErrorCacheEntry();
            // Unknown ids and agents that aren't protected yield an entry with no error, and
            // nothing is cached for them.
            var agent = _agentsStorage.AllKnownAgents.GetValueOrDefault(agentId) as IProtectedAgent;
            if (agent == null)
            {
                return result;
            }

            try
            {
                agent.VerifyConnect(CancellationToken.None);
            }
            catch (Exception e)
            {
                var refinedException = RefineException(e);
                result.ConnectionError = refinedException;
            }

            // The previous entry is read before it is overwritten, because the error-to-no-error
            // transition below depends on it.
            var connectionErrorCacheEntryKey = GetAgentConnectionErrorCacheKey(agentId);

            // compare with existing
            var currentConnectionErrorCacheEntry = (AgentConnectionErrorCacheEntry)MemoryCache.Default.Get(connectionErrorCacheEntryKey);

            // set the cache with cache policy.
            MemoryCache.Default.Set(
                connectionErrorCacheEntryKey,
                result,
                CreateConnectionErrorCacheItemPolicyForAgent(agentId));

            // ensure that the agent was unreachable, and then not in unreachable mode. Then refresh metadata
            if (currentConnectionErrorCacheEntry != null &&
                currentConnectionErrorCacheEntry.ConnectionError != null &&
                result.ConnectionError == null &&
                !IsUpdateAgentMetadataTaskRunning(agentId))
            {
                _logger.Trace("Agent '{0}' became online after unreachable mode. Trying to update the metadata", agentId);
                // An agent that had a cached connection error and now answers gets a forced
                // refresh. If that fetch succeeds, it also stores the metadata entry with a
                // refresh policy.
                TryUpdateMetadata(agent, true);
            }

            return result;
        }

        private Task<AgentMetadataCacheEntry> GetAgentMetadataUpdateTaskOrDefault(Guid agentId)
        {
            return this._agentIdUpdateMetadataTaskMap.ContainsKey(agentId)
                ? this._agentIdUpdateMetadataTaskMap[agentId]
                : null;
        }

        /// <summary>
        /// Send event notification that agent metadata has been changed.
        /// </summary>
        /// <param name="agent">Agent instance that has associated metadata in cache.</param>
        private void GenerateMetadataChangedEvent(IAgent agent)
        {
            // Fire-and-forget on a pool thread. The updating thread doesn't wait for event
            // generation, and its failures are discarded.
            Task.Factory.StartNew(
                () => _eventGenerator.GenerateEvent<MetadataChangedEvent, MetadataEventDetailsInfo>(
                    new MetadataEventDetailsInfo(agent.Id))).IgnoreExceptions();
        }

        /// <summary>
        /// Send event notification that agent metadata has been changed.
        /// </summary>
        /// <param name="agent">Agent instance that has associated metadata in cache.</param>
        /// <param name="agentMetadata">Updated agent metadata</param>
        private void OnMetadataChanged(IAgent agent, AgentMetadata agentMetadata)
        {
            // The agent info cache is cleared before subscribers are notified.
            _agentCacheService.RemoveAgentInfoFromCache(agent.Id);
            // Subscribers run synchronously on the updating thread. An exception from them
            // propagates into the update and faults its task.
            if (MetadataChanged != null)
            {
                MetadataChanged(this, new MetadataCacheServiceEventArgs(agent, agentMetadata));
            }

            this.OnMetadataUpdated(agent, agentMetadata);
        }

        /// <summary>
        /// Send about metadata cache update event notification (even if metadata wasn't changed).
        /// </summary>
        /// <param name="agent">Agent instance that has associated metadata in cache.</param>
        /// <param name="agentMetadata">Updated agent metadata</param>
        private void OnMetadataUpdated(IAgent agent, AgentMetadata agentMetadata)
        {
            if (MetadataCacheUpdated != null)
            {
                MetadataCacheUpdated(this, new MetadataCacheServiceEventArgs(agent, agentMetadata));
            }
        }

        private void OnMetadataCacheUpdateFailed(IAgent agent, Exception connectionError)
        {
            if (MetadataCacheUpdateFailed != null)
            {
                MetadataCacheUpdateFailed(this, new MetadataCacheServiceEventArgs(agent, connectionError));
            }
        }

        private void OnMetadataUpdating(IAgent agent)
        {
            if (MetadataCacheUpdating != null)
            {
                MetadataCacheUpdating(this, new MetadataCacheServiceEventArgs { Agent = agent });
            }
        }

        /// <summary>
        /// Removes metadata associated with the specified agent from cache.
        /// </summary>
        /// <param name="agent">Agent instance that has associated metadata in cache.</param>
        private static void RemoveAgentMetadataFromCache(IAgent agent)
        {
            MemoryCache.Default.Remove(GetAgentMetadataCacheKey(agent.Id));
        }

        /// <summary>
        /// Removes current core metadata from local cache
        /// </summary>
        private static void RemoveCoreMetadataFromCache()
        {
            MemoryCache.Default.Remove(GetCoreMetadataCacheKey());
        }

        /// <summary>
        /// Returns string as a cache key for core metadata.
        /// </summary>
        /// <returns>String as a cache key for core metadata.</returns>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Not a property")]
        public static string GetCoreMetadataCacheKey()
        {
            // The type name is the key, "CoreMetadata", so there is one core entry per process.
            return typeof(CoreMetadata).Name;
        }

        /// <summary>
        /// Gets cache key for agent metadata.
        /// </summary>
        /// <param name="agentId">Id of agent.</param>
        /// <returns>String as a cache key for core metadata.</returns>
        public static string GetAgentMetadataCacheKey(Guid agentId)
        {
            // Example key: "AgentMetadata_" followed by the id in the default Guid format. The
            // invariant culture keeps the key the same on every machine.
            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}", typeof(AgentMetadata).Name, agentId);
        }

        /// <summary>
        /// Gets a key of the agent connection error in cache.
        /// </summary>
        /// <param name="agentId">The agent's id.</param>
        /// <returns>A string of cache key.</returns>
        private static string GetAgentConnectionErrorCacheKey(Guid agentId)
        {
            // Shares MemoryCache.Default with the metadata keys, and the "Exception_" prefix keeps
            // the two apart.
            return string.Format(CultureInfo.InvariantCulture, "Exception_{0}", agentId);
        }

        /// <summary>
        /// Create cache item policy for core
        /// </summary>
        /// <returns>Cacheitempolicy for core metadata.</returns>
        private CacheItemPolicy CreateCacheItemPolicyForCore()
        {
            return _policyFactory.Create<CoreMetadata>(
                () => _coreMetadataService.GetCurrent(CancellationToken.None),
                CurrentConfiguration.CoreMetadataUpdatePeriod,
                new MonitorFactory());
        }

        /// <summary>
        /// Create cache item policy for agents
        /// </summary>
        /// <returns>Cacheitempolicy for agents metadata.</returns>
        private CacheItemPolicy CreateConnectionErrorCacheItemPolicyForAgent(Guid id)
        {
            // The refresh callback re-runs the connection check every ConnectionErrorUpdatePeriod,
            // and that check stores a fresh entry itself.
            return _policyFactory.Create<AgentConnectionErrorCacheEntry>(
                () => ForceAgentConnectionCheck(id),
                CurrentConfiguration.ConnectionErrorUpdatePeriod,
                new MonitorFactory());
        }

        /// <summary>
        /// Create cache item policy for agents
        /// </summary>
        /// <returns>Cacheitempolicy for agents metadata.</returns>
        private CacheItemPolicy CreateCacheItemPolicyForAgent(IAgent agent)
        {
            // On expiry the refresh callback fetches fresh metadata only while periodic updates
            // are enabled and no update for this agent is in flight. Otherwise it hands back the
            // entry currently cached, so an expiry never starts a second concurrent fetch.
            // Scheduled refreshes pass isForce false, so their failures raise
            // MetadataCacheUpdateFailed.
            return _policyFactory.Create<AgentMetadataCacheEntry>(
                () => _isMetadataCacheUpdateEnabled && !IsUpdateAgentMetadataTaskRunning(agent.Id)
                    ? TryUpdateMetadata(agent, false)
                    : (AgentMetadataCacheEntry)MemoryCache.Default.Get(GetAgentMetadataCacheKey(agent.Id)),
                () =>
                {
                    // this code is synchronized with policy factory callback event.
                    // there is no need to make it thread safe
                    var interval = CurrentConfiguration.MinIntervalBetweenAgentMetadataUpdates;
                    // A zero minimum interval turns spreading off. Every agent gets the plain
                    // update period, and _previousUpdateDateTime is left unchanged.
                    if (interval == TimeSpan.Zero)
                    {
                        return CurrentConfiguration.AgentMetadataUpdatePeriod;
                    }

                    var now = DateTime.UtcNow;

                    var nextUpdateTime = now + CurrentConfiguration.AgentMetadataUpdatePeriod;
                    // Spreads scheduled refreshes of all agents apart, because
                    // _previousUpdateDateTime is shared by every agent's policy. Example with a 60
                    // min period and a 1 min interval, three agents scheduled at 10:00 while the
                    // previous time is 10:00. The first gets 11:00 (60 min), since its gap is
                    // large enough. The second computes 11:00, which is 0 min after 11:00, so it
                    // moves to 11:01 (61 min). The third computes 11:00, which is before 11:01, so
                    // it takes 11:01 plus 1, i.e. 11:02 (62 min).
                    if (nextUpdateTime - this._previousUpdateDateTime < interval)
                    { 
                        // we should wait to reach the minimal interval.
                        nextUpdateTime = nextUpdateTime > this._previousUpdateDateTime
                                             ? nextUpdateTime
                                             : _previousUpdateDateTime;
                        nextUpdateTime += interval;
                    }

                    // Stores the chosen time, not now, so the next agent is placed at least the
                    // interval after this one.
                    this._previousUpdateDateTime = nextUpdateTime;
                    var period = nextUpdateTime - now;

                    return period;
                },
                new MonitorFactory());
        }

        /// <summary>
        /// Tries to retrieve metadata from agent and updates it in cache.
        /// If it fails returns old cached metadata
        /// </summary>
        /// <param name="agent">Agent to retrieve metadata from</param>
        /// <param name="isForce">Is update manually inited.</param>
        /// <returns>Retrieved metadata or cached metadata if it failed to retrieve metadata from agent</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to emulate Task from synchronous method call")]
        private AgentMetadataCacheEntry TryUpdateMetadata(IAgent agent, bool isForce)
        {
            // Read before the update so a failed run returns the entry as it was when the run
            // started.
            AgentMetadataCacheEntry existingMetadata = (AgentMetadataCacheEntry) MemoryCache.Default.Get(GetAgentMetadataCacheKey(agent.Id));

            // Publishes a not-yet-completed task before fetching, so
            // WaitForAgentMetadataUpdateTask and IsUpdateAgentMetadataTaskRunning see this run at
            // once. It is always completed below, with the result or with the exception.
            var newMetadataTask = ResetMetadataTaskMapEntry(agent.Id);
            try
            {
                // Runs synchronously on the calling thread, not on the limited scheduler, and
                // never restarts the agent's service host.
                var newMetadata = this.UpdateAgentMetadataCacheEntry(agent, isForce, false);
                newMetadataTask.SetResult(newMetadata);
                return newMetadata;
            }
            catch (Exception e)
            {
                newMetadataTask.SetException(e);
                // Fetch errors are caught inside UpdateAgentMetadataCacheEntry. Exceptions that
                // land here come from elsewhere in the update, such as subscribers of the metadata
                // events.
                return existingMetadata;
            }
        }

        /// <summary>
        /// Tries to retrieve metadata from agent and updates it in cache.
        /// If it fails returns old cached metadata
        /// </summary>
        /// <param name="agent">Agent to retrieve metadata from</param>
        /// <returns>Retrieved metadata or cached metadata if it failed to retrieve metadata from agent</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to emulate Task from synchronous method call")]
        private AgentMetadataCacheEntry TryUpdateOracleMetadata(IAgent agent)
        {
            AgentMetadataCacheEntry existingMetadata = (AgentMetadataCacheEntry)MemoryCache.Default.Get(GetAgentMetadataCacheKey(agent.Id));

            var newMetadataTask = ResetMetadataTaskMapEntry(agent.Id);
            // Starts as the same entry object, so success returns the existing entry with its
            // Oracle metadata replaced.
            var newMetadata = existingMetadata;

            try
            {
                if (agent is ProtectedAgent protectedAgent)
                {
                    var credentials = protectedAgent.ReadMetadataCredentials();
                    var metadata = protectedAgent.GetAgentClient().GetOracleMetadata(credentials);
                    // Modifies the AgentMetadata object held by the cached entry in place. The
                    // cache entry and its refresh policy are not replaced, and no changed or
                    // updated event is raised. Agents that are not ProtectedAgent complete with
                    // the entry unchanged.
                    newMetadata.AgentMetadata.OracleMetadata = metadata;
                }

                newMetadataTask.SetResult(newMetadata);
                return newMetadata;
            }
            catch (Exception e)
            {
                newMetadataTask.SetException(e);
                return existingMetadata;
            }
        }

        /// <summary>
        /// Updates agent cache.
        /// </summary>
        /// <param name="agent">Instance of agent which metadata to update.</param>
        /// <param name="isForced">Forced update attribute</param>
        /// <param name="tryAgentServiceHostRestart"> Try restart VaultAgent if failed to get metadata due to auth errors </param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to catch it here")]
        private AgentMetadataCacheEntry UpdateAgentMetadataCacheEntry(IAgent agent, bool isForced,
            bool tryAgentServiceHostRestart)
        {
            // The agent is re-read from storage, so an agent deleted since the update was queued
            // is skipped and null is returned. Events are raised for the stored instance.
            var storageAgent = _agentsStorage.AllKnownAgents.GetValueOrDefault(agent.Id);
            if (storageAgent == null)
            {
                _logger.Trace("Agent '{0}' has been removed. Cannot update metadata cache for it", agent.Id);
                return null;
            }

            var newMetadataCacheEntry = new AgentMetadataCacheEntry();

            // Take old one as a backup strategy in case item was expired while we were waiting for synchronized lock
            var oldMetadataCacheEntry = MemoryCache.Default.Get(GetAgentMetadataCacheKey(agent.Id)) as AgentMetadataCacheEntry;

            AgentMetadata newMetadata = null;
            var oldMetadata = oldMetadataCacheEntry?.AgentMetadata;

            var newConnectionErrorCacheEntry = new AgentConnectionErrorCacheEntry();

            var sw = new Stopwatch();
            sw.Start();

            try
            {
                try
                {
                    newMetadata = storageAgent.GetMetadata(CancellationToken.None);
                }
                catch (HttpUnauthorizedRequestException ex)
                {
                    // The retry after a restart happens only when requested and the agent is
                    // protected. Otherwise, or if the retry fails too, the error reaches the outer
                    // catch.
                    var protectedAgent = storageAgent as IProtectedAgent;
                    if (tryAgentServiceHostRestart && protectedAgent != null)
                    {
                        _logger.ErrorException(ex, ex.Message);
                        _logger.Warn(
                            "Authorization error occurred while getting metadata from protected agent {0}. "
                            + "Restart agent's service host and try to get metadata once more",
                            agent.Id);

                        // A failed restart is swallowed so the second metadata request is still
                        // attempted.
                        try
                        {
                            protectedAgent.GetAgentClient().RestartServiceHost();
                        }
                        catch
                        {
                            // ignored
                        }

                        //try to get metadata once more
                        newMetadata = storageAgent.GetMetadata(CancellationToken.None);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                // Timeouts are replaced by an exception carrying the explanatory reason text;
                // other errors are kept as they are.
                var refinedException = RefineException(e);
                newConnectionErrorCacheEntry.ConnectionError = refinedException;

                // dont generate event for forced update
                if (!isForced)
                {
                    this.OnMetadataCacheUpdateFailed(storageAgent, refinedException);
                }
            }
            finally
            {
                // In finally so the entry always carries the last known metadata when the fetch
                // fails; a failure never blanks previously cached data.
                newMetadataCacheEntry.AgentMetadata = newMetadata ?? oldMetadata;
            }

            sw.Stop();
            _logger.Trace(
                "Update full metadata cache for agent '{0}' {1} and took '{2}'",
                agent.Id,
                newMetadata == null ? "failed" : "succeeded",
                sw.Elapsed);

            // Written on every run, so a successful fetch clears a previously stored error by
            // replacing it with an entry whose error is null.
            var connectionErrorCacheEntryKey = GetAgentConnectionErrorCacheKey(agent.Id);

            // set the cache with cache policy.
            MemoryCache.Default.Set(
                connectionErrorCacheEntryKey,
                newConnectionErrorCacheEntry,
                CreateConnectionErrorCacheItemPolicyForAgent(agent.Id));

            // Both are null only when the agent returned no metadata without an error and nothing
            // was cached before. Callers then get null.
            if (newMetadataCacheEntry.AgentMetadata == null && newConnectionErrorCacheEntry.ConnectionError == null)
            {
                return null;
            }

            // Left it here because of its ability of being initialized from synchronous context
            if (isForced && newMetadata != null)
            {
                // Only forced updates that fetched metadata write the agent metadata entry here,
                // with a new refresh policy. Scheduled refreshes return their entry through the
                // policy callback instead, and failed forced updates leave the existing entry
                // untouched.
                MemoryCache.Default.Set(GetAgentMetadataCacheKey(agent.Id), newMetadataCacheEntry, this.CreateCacheItemPolicyForAgent(agent));
            }
            
            // A failed fetch returns the entry with the previous metadata and the new error. No
            // changed or updated event is raised for it.
            if (newMetadata == null)
            {
                // Still return refreshed metadata with null metadata and with new ConnectionError
                return newMetadataCacheEntry;
            }

            // Compared with !=. Anything unequal to the old metadata raises MetadataChanged plus
            // MetadataCacheUpdated; otherwise only MetadataCacheUpdated is raised.
            if (newMetadata != oldMetadata)
            {
                this.OnMetadataChanged(storageAgent, newMetadata);
                this.GenerateMetadataChangedEvent(storageAgent);
            }
            else
            {
                this.OnMetadataUpdated(storageAgent, newMetadata);
            }

            return newMetadataCacheEntry;
        }

        /// <summary>
        /// Starts agent metadata update task
        /// </summary>
        /// <param name="agent">The agent to start task for</param>
        /// <param name="isForced">Is update forced manually or by timer</param>
        /// <param name="tryAgentServiceHostRestart"> Try restart VaultAgent if failed to get metadata due to auth errors </param>
        private void StartUpdateAgentMetadataCacheEntry(IAgent agent, bool isForced, bool tryAgentServiceHostRestart = false)
        {
            // Runs on the scheduler limited to Environment.ProcessorCount threads, so the startup
            // refresh of many agents fetches at most that many at once.
            var metadataTask = this._taskFactory.StartNew(() => this.UpdateAgentMetadataCacheEntry(agent, isForced, tryAgentServiceHostRestart));
            // The continuation observes a fault so it isn't reported as unobserved. The map keeps
            // the original task, whose result or fault waiters see.
            metadataTask.IgnoreExceptions();
            // Replaces any previous entry for the agent without waiting for it. The entry is set
            // only after the task has been queued.
            this._agentIdUpdateMetadataTaskMap[agent.Id] = metadataTask;
        }

        /// <summary>
        /// Is update agent cache task running
        /// </summary>
        /// <returns>True if running</returns>
        private bool IsUpdateAgentMetadataTaskRunning(Guid agentId)
        {
            var task = GetAgentMetadataUpdateTaskOrDefault(agentId);
            // No task, or a completed one (including a faulted one), counts as not running.
            return task != null && !task.IsCompleted;
        }

        /// <summary>
        /// Resets metadata task with new not completed task
        /// Need to force new task to allow waiting for startup update to complete while not blocking on task startup
        /// </summary>
        /// <param name="agentId">The agent to reset task for</param>
        private TaskCompletionSource<AgentMetadataCacheEntry> ResetMetadataTaskMapEntry(Guid agentId)
        {
            TaskCompletionSource<AgentMetadataCacheEntry> metadataTask = new TaskCompletionSource<AgentMetadataCacheEntry>();
            // Without this, SetException on this task would leave an unobserved fault when nobody
            // waits.
            metadataTask.Task.IgnoreExceptions();
            _agentIdUpdateMetadataTaskMap[agentId] = metadataTask.Task;
            return metadataTask;
        }

        private static Exception RefineException(Exception exception)
        {
            var ex = exception as ServiceMethodCallTimedOutException;
            // Keeps the inner exception and host of the original, with the TimeoutReason text as
            // the reason.
            return ex == null
                ? exception
                : new ServiceMethodCallTimedOutException(ex.InnerException, TimeoutReason, ex.Uri.Host);
        }

        /// <summary>
        /// Check for initialization try.
        /// </summary>
        /// <returns>Task of initialization.</returns>
        private Task ServiceInitializationTaskInternal()
        {
            // Double-checked so concurrent callers share one initialization task.
            if (this._serviceInitializationTask == null)
            {
                lock (this._serviceInitializationTaskLock)
                {
                    if (this._serviceInitializationTask == null)
                    {
                        this._serviceInitializationTask = Task.Factory.StartNew(
                            () =>
                            {
                                // Runs on a pool thread. Because the task is created only once
                                // under the lock, the handlers below are subscribed only once.
                                base.Initialize();

                                // New agents get a forced refresh on the limited scheduler,
                                // without a service host restart.
                                this._agentsServiceEventsProvider.AgentAdded += 
                                    (_, args) => this.StartUpdateAgentMetadataCacheEntry(args.Agent, true);
                                
                                // Only the metadata entry is removed.
                                this._agentsServiceEventsProvider.AgentDeleted += 
                                    (_, args) => RemoveAgentMetadataFromCache(args.Agent);
                            });
                    }
                }
            }

            return this._serviceInitializationTask;
        }

        /// <summary>
        /// Check for agents cache initialization try.
        /// </summary>
        /// <returns>Task of initialization.</returns>
        private Task AgentsCacheInitializationTaskInternal()
        {
            if (this._agentsCacheInitializationTask == null)
            {
                lock (this._agentsCacheInitializationTaskLock)
                {
                    if (this._agentsCacheInitializationTask == null)
                    {
                        this._agentsCacheInitializationTask = Task.Factory.StartNew(
                            () =>
                            {
                                // Runs only after base.Initialize and the agent event
                                // subscriptions have completed.
                                this.ServiceInitializationTask.Wait();

                                var waitTimeout = TimeSpan.FromMinutes(15);
                                var forceMetadataUpdateTimeout = DateTime.UtcNow.Add(waitTimeout);

                                // Polls every 500 ms for up to 15 minutes, which is at most about
                                // 1800 checks. Readers of agent metadata block on this task for
                                // that whole time.
                                while (!this._agentsStorage.AgentsLoaded)
                                {
                                    if (_isDisposing)
                                    {
                                        return;
                                    }

                                    if (DateTime.UtcNow > forceMetadataUpdateTimeout)
                                    {
                                        _logger.Error(
                                            "All protected agents aren't loaded into agent storage during {0} minutes. Cached metadata is available just for part of them until refresh forced.",
                                            waitTimeout.Minutes);
                                        // After the timeout only the agents loaded so far get a
                                        // startup refresh. The rest have no cache entry until
                                        // something forces one.
                                        break;
                                    }

                                    Thread.Sleep(500);
                                }

                                foreach (var agent in this._agentsStorage.AllKnownAgents.Values)
                                {
                                    // Startup refresh is forced, so a successful fetch writes the
                                    // agent's cache entry and installs its refresh policy. It is
                                    // the only path that passes true to restart the agent's
                                    // service host on an authorization error.
                                    this.StartUpdateAgentMetadataCacheEntry(agent, true, true);
                                }
                            });
                    }
                }
            }

            return this._agentsCacheInitializationTask;
        }
    }
}
