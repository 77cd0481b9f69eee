/*
 * Tracks one remote core that replicates its agents to this core. It keeps two things in step: the
 * persisted RemoteMasterCoreConfiguration and an in-memory dictionary of
 * IRemoteReplicatedMasterAgent objects keyed by agent id. Pairing follows one of two paths. On the
 * request path (ReceivePairingRequest, ReceiveAddAgentsByRequest, then RespondToPairingRequest or
 * IgnorePairingRequest), agents wait in PairingPending until approved. On the demand path
 * (ReceivePairingDemand, ReceiveAddAgentsByDemand), agents are established at once and may get a
 * local replicated agent through ReplicatedAgentsService. A timer started in the constructor and
 * SyncPairingStatus share _syncLock to decide whether the master has synced recently, and
 * IsReplicationAvailable reports the result. Initialize must run after the external dependency
 * properties are set, and Dispose stops the timer and detaches the agent-deleted handler.
 */
namespace Replay.Core.Implementation.Replication
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;

    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.Events;
    using Replay.Core.Contracts.Events.EventDefinitions.Replication.Configuration;
    using Replay.Core.Contracts.Events.EventDefinitions.Replication.Pairing;
    using Replay.Core.Contracts.Licensing;
    using Replay.Core.Contracts.Replication;
    using Replay.Core.Contracts.Replication.Pairing;
    using Replay.Core.Contracts.Replication.Status;
    using Replay.Core.Contracts.Replication.VolumeImage;
    using Replay.Core.Contracts.Utilities;
    using Replay.Core.Implementation.Agents;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    /// <summary>
    /// Represents a remote core that acts as a master.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "That's ok")]
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "but not must")]
    public class RemoteMasterCore : RemoteCore, IRemoteMasterCore
    {
        #region Fields

        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The remote master core configuration.
        /// </summary>
        private readonly RemoteMasterCoreConfiguration _remoteMasterCoreConfiguration;

        /// <summary>
        /// The timeout after which the sync will considered corrupted and the remote master core will be in out of sync state.
        /// </summary>
        private readonly TimeSpan _syncTimeout = new TimeSpan(0, 5, 0);

        /// <summary>
        /// The sync timer to monitor sync state.
        /// </summary>
        private readonly Timer _syncTimer;

        /// <summary>
        /// The lock object of the <see cref="_syncTimer"/>.
        /// </summary>
        private readonly object _syncLock;

        /// <summary>
        /// Indicates whether the remote master core is in sync state.
        /// </summary>
        private volatile bool _isInSyncState;

        /// <summary>
        /// Date of the last sync activity.
        /// </summary>
        private DateTime _lastSyncDate;

        /// <summary>
        /// Indicates whether the master core is disposed.
        /// </summary>
        private volatile bool _disposed;

        /// <summary>
        /// A collection of replicated agents that belongs to this master core.
        /// </summary>
        private ConcurrentDictionary<Guid, IRemoteReplicatedMasterAgent> _replicatedAgents;
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteMasterCore"/> class.
        /// </summary>
        /// <param name="remoteMasterCoreConfiguration">master core cuonfiguration</param>
        public RemoteMasterCore(RemoteMasterCoreConfiguration remoteMasterCoreConfiguration)
            : base(remoteMasterCoreConfiguration)
        {
            // The configuration is the single store for identity, pairing state and the agent
            // list; most methods below change it in place and then call OnConfigurationChanged.
            this._remoteMasterCoreConfiguration = remoteMasterCoreConfiguration;
            this._replicatedAgents = new ConcurrentDictionary<Guid, IRemoteReplicatedMasterAgent>();
            this._isInSyncState = false;
            // MinValue makes the first MonitorSync run see an elapsed time of thousands of years,
            // so the core starts out of sync until SyncPairingStatus is first called.
            this._lastSyncDate = DateTime.MinValue;
            this._syncLock = new object();
            // A due time of zero runs MonitorSync at once on a thread-pool thread, then every
            // _syncTimeout of five minutes. Because the period equals the timeout, the flag can
            // stay true for almost two periods. Example: with ticks at 0, 5 and 10 minutes and a
            // sync at 0:30, the 5:00 tick sees 4:30 elapsed and keeps it true; only the 10:00
            // tick, at 9:30 elapsed, turns it false.
            this._syncTimer = new Timer(this.MonitorSync, null, TimeSpan.FromSeconds(0), this._syncTimeout);
        }

        #endregion

        #region Properties
       
        /// <summary>
        /// Gets or sets the Remote Replication Agent Factory.
        /// </summary>
        [ExternalDependency]
        public IRemoteReplicatedMasterAgentFactory RemoteReplicatedMasterAgentFactory { get; set; }

        /// <summary>
        /// Gets or sets the Agents Service Implementation.
        /// </summary>
        [ExternalDependency]
        public IAgentsServiceImplementation AgentService { get; set; }

        /// <summary>
        /// Gets or sets the event generator.
        /// </summary>
        [ExternalDependency]
        public IEventGenerator EventGenerator { get; set; }

        /// <summary>
        /// Gets or sets the volume image service.
        /// </summary>
        [ExternalDependency]
        public IVolumeImageReplicationSessionManager VolumeImageReplicationSessionManager { get; set; }

        /// <summary>
        /// Gets or sets the white labeling service.
        /// </summary>
        [ExternalDependency]
        public Replay.Common.WhiteLabeling.Contracts.IWhiteLabelingService WhiteLabelingService { get; set; }

        /// <summary>
        /// Gets or sets the replicated agents service.
        /// </summary>
        [ExternalDependency]
        public IReplicatedAgentsService ReplicatedAgentsService { get; set; }

        /// <summary>
        /// Gets or sets the agent service events provider.
        /// </summary>
        [ExternalDependency]
        public IAgentsServiceEventsProvider AgentsServiceEventsProvider { get; set; }

        /// <summary>
        /// Gets or sets the license service.
        /// </summary>
        [ExternalDependency]
        public ILicenseService LicenseService { get; set; }

        /// <summary>
        /// Gets the list of replicated agents that belongs to this master core.
        /// </summary>
        public IEnumerable<IRemoteReplicatedMasterAgent> ReplicatedAgents { get { return this._replicatedAgents.Values.ToArray(); } }

        /// <summary>
        /// Gets the master core configuration.
        /// </summary>
        public RemoteMasterCoreConfiguration RemoteMasterCoreConfiguration
        {
            get { return this._remoteMasterCoreConfiguration; }
        }
        
        /// <summary>
        /// Gets a value indicating whether this remote core was requested.
        /// </summary>
        public bool WasRequested
        {
            get { return this._remoteMasterCoreConfiguration.WasRequested; }
        }

        /// <summary>
        /// Gets the request state of the remote core.
        /// </summary>
        public ReplicationPairingState RequestState => this._remoteMasterCoreConfiguration.PairingRequestConfiguration.RequestState;

        /// <summary>
        /// Gets the master core pairing status.
        /// </summary>
        public MasterCorePairingStatus MasterCorePairingStatus { get; private set; }

        /// <summary>
        /// Gets the core request id.
        /// </summary>
        public Guid RequestId
        {
            // Reads the pairing request configuration, so it needs one to exist.
            get { return this._remoteMasterCoreConfiguration.PairingRequestConfiguration.Id; }
        }

        /// <summary>
        /// Gets the client certificate thumbprint.
        /// </summary>
        public string ClientCertificateThumbprint
        {
            get { return this._remoteMasterCoreConfiguration.ClientCertificateThumbprint; }
        }
        
        /// <summary>
        /// Gets the remote core state.
        /// </summary>
        public ReplicationPairingState State => this._remoteMasterCoreConfiguration.State;

        /// <summary>
        /// Gets the version of the master core.
        /// </summary>
        public Version MasterCoreVersion
        {
            get
            {
                // Prefers the version the master reported in its latest SyncPairingStatus call.
                // Before any sync, or when that call carried no status, it falls back to the
                // Version from the base class.
                return this.MasterCorePairingStatus != null && this.MasterCorePairingStatus.Status != null
                        ? this.MasterCorePairingStatus.Status.Version
                        : this.Version;
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Find the replicated agent by Id (GUID)
        /// </summary>
        /// <param name="agentId">
        /// The agent Id.
        /// </param>
        /// <returns>
        /// Found agent or null.
        /// </returns>
        public IRemoteReplicatedMasterAgent FindReplicatedAgentById(Guid agentId)
        {
            // Works on a snapshot of the key/value pairs, so concurrent adds or removals cannot
            // change the result between the Any and First calls. At most one pair can match
            // because dictionary keys are unique.
            var agents = this._replicatedAgents.ToArray().Where(
                                                                item => item.Key == agentId);

            if (agents.Any())
            {
                return agents.First().Value;
            }

            // Returns null instead of throwing; callers that need the agent to exist use
            // FindReplicatedAgentByIdWithVerify.
            return null;
        }

        /// <summary>
        /// Initialize the remote core.
        /// </summary>
        [InitializationMethod]
        public override void Initialize()
        {
            // Must run only after the dependency properties are set, since
            // AgentsServiceEventsProvider is used here and RemoteReplicatedMasterAgentFactory is
            // used by CreateAgentsFromConfiguration.
            base.Initialize();

            // Lets a deletion of a replicated agent on this core be mirrored here through
            // OnDeleteReplicatedAgentsEventHandler; Dispose removes this handler again.
            this.AgentsServiceEventsProvider.AgentDeleted += this.OnDeleteReplicatedAgentsEventHandler;

            // Rebuilds the in-memory agent objects from the agents already stored in the
            // configuration, without touching the local agent store or the configuration's agent
            // list.
            this.CreateAgentsFromConfiguration();
        }
        
        /// <summary>
        /// Gets the remote core summary information.
        /// </summary>
        /// <returns>Remote core information.</returns>
        public RemoteCoreSummaryInfo GetRemoteCoreSummaryInfo()
        {
            // A light identity record for this master core. ReplaceRemoteReplicatedMasterAgents,
            // AddReplicatedAgent and CreateReplicatedAgent pass it on so that local replicated
            // agents point at this core.
            return new RemoteCoreSummaryInfo
                       {
                           Id = this._remoteMasterCoreConfiguration.Id,
                           HostName = this._remoteMasterCoreConfiguration.HostName,
                           Version = this.MasterCoreVersion,
                           IsReplicationOnlyRepositorySupported =
                               this._remoteMasterCoreConfiguration.IsReplicationOnlyRepositorySupported
                       };
        }
        
        /// <summary>
        /// Gets the remote core information.
        /// </summary>
        /// <returns>Remote core information.</returns>
        public RemoteMasterCoreInfo GetRemoteMasterCoreInfo()
        {
            // IsInSyncState is the result of the last MonitorSync evaluation, not a check made
            // now, so it can lag by up to one timer period.
            var info = new RemoteMasterCoreInfo
                           {
                               Id = this._remoteMasterCoreConfiguration.Id,
                               HostName = this._remoteMasterCoreConfiguration.HostName,
                               State = this._remoteMasterCoreConfiguration.State,
                               EmailAddress = this._remoteMasterCoreConfiguration.EmailAddress,
                               CustomerId = this._remoteMasterCoreConfiguration.CustomerId,
                               ClientCertificateThumbprint =
                                   this._remoteMasterCoreConfiguration.ClientCertificateThumbprint,
                               Comments = this._remoteMasterCoreConfiguration.Comments,
                               WasRequested = this._remoteMasterCoreConfiguration.WasRequested,
                               Version = this.MasterCoreVersion,
                               IsInSyncState = this._isInSyncState,
                               IsReplicationOnlyRepositorySupported = this._remoteMasterCoreConfiguration.IsReplicationOnlyRepositorySupported
                           };

            // Reports only agents whose replication is established or paused; pending, denied,
            // ignored and unpaired agents are left out. ToArray takes a snapshot, so concurrent
            // changes to the dictionary do not affect the loop.
            foreach (var agent in this._replicatedAgents.Values.ToArray())
            {
                if (agent.PairingState == ReplicationPairingState.ReplicationEstablished
                    || agent.PairingState == ReplicationPairingState.ReplicationPaused)
                {
                    info.Agents.Add(agent.GetInfo());
                }
            }
            
            return info;
        }

        /// <summary>
        /// Gets the remote core summary info.
        /// </summary>
        /// <returns>Remote core summary information.</returns>
        public ReplicationCoreSummaryInfo GetReplicationMasterCoreInfo()
        {
            // Uses the same agent filter as GetRemoteMasterCoreInfo. Each agent contributes only
            // its summary, and the core contributes only its id and host name.
            var info = new ReplicationCoreSummaryInfo
                           {
                                Id = this._remoteMasterCoreConfiguration.Id,
                                HostName = this._remoteMasterCoreConfiguration.HostName
                           };

            foreach (var agent in this._replicatedAgents.Values.ToArray())
            {
                if (agent.PairingState == ReplicationPairingState.ReplicationEstablished
                    || agent.PairingState == ReplicationPairingState.ReplicationPaused)
                {
                    info.Agents.Add(agent.GetInfoSummary());
                }
            }
            
            return info;
        }
        
        /// <summary>
        /// Synchronize the pairing status.
        /// </summary>
        /// <param name="pairingInfo">The pairing info.</param>
        /// <returns>Replication pairing status.</returns>
        public ReplicationPairingStatus SyncPairingStatus(MasterCorePairingStatus pairingInfo)
        {
            // The date and the flag are set together under the lock that MonitorSync also takes.
            // This prevents a timer tick from computing its result from the old date and then
            // overwriting the flag after this sync has set it to true.
            lock (this._syncLock)
            {
                this._lastSyncDate = DateTime.UtcNow;
                this._isInSyncState = true;
            }

            // Stored even when null; in that case MasterCoreVersion falls back to the base
            // version.
            this.MasterCorePairingStatus = pairingInfo;

            // The reply describes this core's view of the pairing and carries this core's own
            // Version, not the version the master reported.
            var masterPairingInfo = new ReplicationPairingStatus
                                        {
                                            HostName = this._remoteMasterCoreConfiguration.HostName,
                                            CustomerId = this._remoteMasterCoreConfiguration.CustomerId,
                                            EmailAddress = this._remoteMasterCoreConfiguration.EmailAddress,
                                            State = this._remoteMasterCoreConfiguration.State,
                                            Comments = this._remoteMasterCoreConfiguration.Comments,
                                            WasRequested = this._remoteMasterCoreConfiguration.WasRequested,
                                            Version = this.Version,
                                        };

            // License info is acknowledged only when the master sent a status that contains it. A
            // null pairingInfo skips this step but still reaches the agent loop below.
            if (pairingInfo != null && pairingInfo.Status != null && pairingInfo.Status.ReplicationLicenseInfo != null)
            {
                this.LicenseService.AcknowledgeMasterReplicationLicenseInfo(this.Id, pairingInfo.Status.ReplicationLicenseInfo);
            }

            // Each agent builds its own entry from the same pairingInfo, so the reply has one
            // entry per agent in the dictionary, whatever that agent's pairing state.
            foreach (var agent in this._replicatedAgents.Values.ToArray())
            {
                masterPairingInfo.Agents.Add(agent.SyncInfo(pairingInfo));
            }
            
            return masterPairingInfo;
        }
        
        /// <summary>
        /// Gets a pending pairing request.
        /// </summary>
        /// <returns>Remote core pending pairing response.</returns>
        public PendingReplicationPairingRequest GetPendingPairingRequest()
        {
            // Rebuilds the request from the stored configuration. The id read below comes from the
            // pairing request configuration, so one must exist when this is called.
            var request = new ReplicationPairingRequest
            {
                RemoteCoreSummaryInfo = new RemoteCoreSummaryInfo()
                {
                    Id = this._remoteMasterCoreConfiguration.Id,
                    HostName = this._remoteMasterCoreConfiguration.HostName,
                    IsReplicationOnlyRepositorySupported = this._remoteMasterCoreConfiguration.IsReplicationOnlyRepositorySupported
                },
                CustomerId = this._remoteMasterCoreConfiguration.CustomerId,
                EmailAddress = this._remoteMasterCoreConfiguration.EmailAddress
            };

            var pairingRequest = new PendingReplicationPairingRequest
                                 {
                                     Id = this.RemoteMasterCoreConfiguration.PairingRequestConfiguration.Id,
                                     Request = request
                                 };

            // Enumerates the concurrent dictionary directly, which ConcurrentDictionary allows
            // during concurrent writes. Only agents still in PairingPending are listed, each
            // copied field by field from its stored info and status.
            foreach (var agent in
                this._replicatedAgents.Where(x => x.Value.PairingState == ReplicationPairingState.PairingPending))
            {
                var remoteAgent = agent.Value;
                var requestedAgent = new ReplicatedAgentByRequest
                                         {
                                             AgentInfo = remoteAgent.AgentInfoAndStatus.AgentInfo,
                                             IsCluster = remoteAgent.AgentInfoAndStatus.IsCluster,
                                             ParentClusterId = remoteAgent.AgentInfoAndStatus.ParentClusterAgentId,
                                             ParentAgentId = remoteAgent.AgentInfoAndStatus.ParentAgentId,
                                             EncryptionKeyId = remoteAgent.AgentInfoAndStatus.EncryptionKeyId,
                                             EnableSafeDataStoring = remoteAgent.AgentInfoAndStatus.EnableSafeDataStoring,
                                             MachineFlags = remoteAgent.AgentInfoAndStatus.MachineFlags
                                         };

                pairingRequest.AgentsRequest.RequestedAgents.Add(requestedAgent);
            }

            return pairingRequest;
        }
        
        /// <summary>
        /// Respond to adding agents request by.
        /// </summary>
        /// <param name="response">
        /// The response.
        /// </param>
        /// <param name="isApproved">
        /// The is Approved.
        /// </param>
        public void RespondToAddAgentsByRequest(PendingReplicationAgents response, bool isApproved)
        {
            _logger.Debug("Start adding agents by response from the remote master core '{0}' ({1}).", this._remoteMasterCoreConfiguration.HostName, this._remoteMasterCoreConfiguration.Id);

            // Requires an existing pairing request configuration. The request state is set first
            // so that the check below sees it, and so does ReportRequestStatusChangedEvent when
            // RespondToPairingRequest calls it afterwards.
            this._remoteMasterCoreConfiguration.PairingRequestConfiguration.RequestState = isApproved ? ReplicationPairingState.ReplicationEstablished : ReplicationPairingState.ReplicationDenied;

            //  add replicated agents, if any were approved
            if (response != null && response.Agents != null && this._remoteMasterCoreConfiguration.State == ReplicationPairingState.ReplicationEstablished
                && this._remoteMasterCoreConfiguration.PairingRequestConfiguration.RequestState == ReplicationPairingState.ReplicationEstablished)
            {
                // Approved agents are added as established. A stored entry with the same id that
                // is not yet established is removed and recreated. Example: with pending agents A
                // and B and a response listing only A, A becomes established here while B stays
                // pending for the next step.
                this.AddReplicatedAgents(response.Agents, ReplicationPairingState.ReplicationEstablished);
            }

            // Runs after the additions, so only agents the response left out are still
            // PairingPending. Each of them raises a denied event and is moved to
            // ReplicationDenied. On a denial nothing is added, so every pending agent is denied.
            this.ReportRequestAgentsStatusChangedEvent();

            this.OnConfigurationChanged();
            _logger.Debug("Finished adding agents by response from the remote master core '{0}' ({1}).", this._remoteMasterCoreConfiguration.HostName, this._remoteMasterCoreConfiguration.Id);
        }
        
        /// <summary>
        /// Respond to pairing request.
        /// </summary>
        /// <param name="response">The pairing request response.</param>
        public void RespondToPairingRequest(PendingReplicationPairingResponse response)
        {
            // response must not be null. Its comments, email and customer id overwrite the stored
            // values even when empty, while the host name is replaced only by a non-empty value.
            this._remoteMasterCoreConfiguration.Comments = response.Comments;
            this._remoteMasterCoreConfiguration.EmailAddress = response.EmailAddress;
            this._remoteMasterCoreConfiguration.CustomerId = response.CustomerId;

            if (!string.IsNullOrEmpty(response.HostName))
            {
                this._remoteMasterCoreConfiguration.HostName = response.HostName;
            }

            // The core-level state changes only out of PairingPending. An already established core
            // that answers a request for more agents therefore stays established, even when this
            // response is a denial.
            if (this._remoteMasterCoreConfiguration.State == ReplicationPairingState.PairingPending)
            {
                this._remoteMasterCoreConfiguration.State = response.Approved ? ReplicationPairingState.ReplicationEstablished : ReplicationPairingState.ReplicationDenied;
            }

            // Handles the agent-level part of the answer and sets the request state that
            // ReportRequestStatusChangedEvent reads below, so this call must come first.
            this.RespondToAddAgentsByRequest(response.PendingAgents, response.Approved);
            
            this.OnConfigurationChanged();

            // Generate event depending on the action taken on the remote pairing request
            this.ReportRequestStatusChangedEvent();

            _logger.Debug("Responded to the remote master core '{0}' ({1}).", this._remoteMasterCoreConfiguration.HostName, this._remoteMasterCoreConfiguration.Id);
        }

        /// <summary>
        /// Receive pairing request.
        /// </summary>
        /// <param name="pairingRequest">The pairing request.</param>
        public void ReceivePairingRequest(ReplicationPairingRequest pairingRequest)
        {
            // Takes on the identity the requesting master declares. WasRequested set to true marks
            // the request path, which ReceiveAddAgentsByRequest requires and
            // ReceiveAddAgentsByDemand rejects.
            this._remoteMasterCoreConfiguration.Id = pairingRequest.RemoteCoreSummaryInfo.Id;
            this._remoteMasterCoreConfiguration.WasRequested = true;
            this._remoteMasterCoreConfiguration.CustomerId = pairingRequest.CustomerId;
            this._remoteMasterCoreConfiguration.EmailAddress = pairingRequest.EmailAddress;
            this._remoteMasterCoreConfiguration.IsReplicationOnlyRepositorySupported =
                pairingRequest.RemoteCoreSummaryInfo.IsReplicationOnlyRepositorySupported;

            // Unlike RespondToPairingRequest, this keeps an existing host name; the incoming name
            // only fills an empty one.
            if (!string.IsNullOrEmpty(pairingRequest.RemoteCoreSummaryInfo.HostName) && string.IsNullOrEmpty(this._remoteMasterCoreConfiguration.HostName))
            {
                this._remoteMasterCoreConfiguration.HostName = pairingRequest.RemoteCoreSummaryInfo.HostName;
            }

            // An established core stays established, so a new request for more agents does not
            // interrupt running replication. Any other state, including denied or removed, goes
            // back to PairingPending.
            if (this._remoteMasterCoreConfiguration.State != ReplicationPairingState.ReplicationEstablished)
            {
                this._remoteMasterCoreConfiguration.State = ReplicationPairingState.PairingPending;
            }

            // Each received request replaces the pairing request configuration with one carrying a
            // fresh id, so the id that GetPendingPairingRequest reports changes with every new
            // request.
            this._remoteMasterCoreConfiguration.PairingRequestConfiguration = new ReplicationPairingRequestConfiguration()
                                                                                        {
                                                                                            RequestState = ReplicationPairingState.PairingPending,
                                                                                            Id = Guid.NewGuid()
                                                                                        };

            this.OnConfigurationChanged();
            _logger.Debug("Received pairing request from the remote master core '{0}' ({1}).", this._remoteMasterCoreConfiguration.HostName, this._remoteMasterCoreConfiguration.Id);
        }
        
        /// <summary>
        /// Ignore pairing request.
        /// </summary>
        public void IgnorePairingRequest()
        {
            // Requires an existing pairing request configuration. Only the request and the agents
            // that were pending are marked Ignored; the core's own State is left as it was.
            this._remoteMasterCoreConfiguration.PairingRequestConfiguration.RequestState = ReplicationPairingState.Ignored;

            this.ReplaceAgentsState(ReplicationPairingState.PairingPending, ReplicationPairingState.Ignored);
            
            this.EventGenerator.GenerateEvent<AgentReplicationRequestIgnoredByThisCoreEvent, RemoteMasterCoreEventDetailsInfo>(new RemoteMasterCoreEventDetailsInfo(this._remoteMasterCoreConfiguration.Id));

            this.OnConfigurationChanged();

            _logger.Debug("Pairing request from the remote master core '{0}' ({1}) has been ignored.", this._remoteMasterCoreConfiguration.HostName, this._remoteMasterCoreConfiguration.Id);
        }
        
        /// <summary>
        /// Receives pairing demand.
        /// </summary>
        /// <param name="pairingDemand">Remote master core pairing demand.</param>
        public void ReceivePairingDemand(ReplicationPairingDemand pairingDemand)
        {
            // A demand skips approval: the core becomes established at once, and WasRequested set
            // to false routes later agent additions through ReceiveAddAgentsByDemand. No pairing
            // request configuration is created here, which Delete allows for.
            this._remoteMasterCoreConfiguration.Id = pairingDemand.RemoteCoreSummaryInfo.Id;
            this._remoteMasterCoreConfiguration.State = ReplicationPairingState.ReplicationEstablished;
            this._remoteMasterCoreConfiguration.WasRequested = false;
            this._remoteMasterCoreConfiguration.IsReplicationOnlyRepositorySupported = pairingDemand.RemoteCoreSummaryInfo.IsReplicationOnlyRepositorySupported;

            // As in ReceivePairingRequest, the incoming host name only fills an empty one.
            if (!string.IsNullOrEmpty(pairingDemand.RemoteCoreSummaryInfo.HostName) && string.IsNullOrEmpty(this._remoteMasterCoreConfiguration.HostName))
            {
                this._remoteMasterCoreConfiguration.HostName = pairingDemand.RemoteCoreSummaryInfo.HostName;
            }

            _logger.Debug("Started receiving pairing demand from the master core '{0}' ({1}).", this._remoteMasterCoreConfiguration.HostName, this._remoteMasterCoreConfiguration.Id);

            this.OnConfigurationChanged();

            _logger.Debug("Finished receiving pairing demand from the master core '{0}' ({1})'.", this._remoteMasterCoreConfiguration.HostName, this._remoteMasterCoreConfiguration.Id);
        }
        
        /// <summary>
        /// Delete the remote master core.
        /// </summary>
        /// <param name="deleteRecoveryPoints">
        /// A value indicating whether to delete recovery points.
        /// </param>
        public void Delete(bool deleteRecoveryPoints)
        {
            // Captured before the state is overwritten below, so deleting a core whose pairing was
            // only pending raises no deletion event.
            var currentState = this._remoteMasterCoreConfiguration.State;

            // Each agent is deleted through DeleteAgent. Iterating a snapshot keeps the loop
            // unaffected by changes to the dictionary during deletion.
            foreach (var agent in this._replicatedAgents.Values.ToArray())
            {
                this.DeleteAgent(agent.Id, deleteRecoveryPoints);
            }

            // The core is kept in the configuration but marked removed, and OnConfigurationChanged
            // is called below after both states are updated.
            this._remoteMasterCoreConfiguration.State = ReplicationPairingState.RemovedFromReplication;

            // A core paired by demand has no pairing request.
            if (this._remoteMasterCoreConfiguration.PairingRequestConfiguration != null)
            {
                this._remoteMasterCoreConfiguration.PairingRequestConfiguration.RequestState = ReplicationPairingState.RemovedFromReplication;
            }

            this.OnConfigurationChanged();

            _logger.Debug("The remote master core '{0}' ({1}) has been deleted from replication.", this._remoteMasterCoreConfiguration.HostName, this._remoteMasterCoreConfiguration.Id);

            // A core that was only pending was never paired, so its removal is reported only for
            // other prior states.
            if (currentState != ReplicationPairingState.PairingPending)
            {
                this.EventGenerator.GenerateEvent<DeleteRemoteMasterCoreEvent, RemoteMasterCoreEventDetailsInfo>(new RemoteMasterCoreEventDetailsInfo(this.DisplayName));
            }
        }
        
        /// <summary>
        /// Receive the requested agents.
        /// </summary>
        /// <param name="addAgentsRequest">The by request add agents request.</param>
        /// <exception cref="InvalidOperationException">Thrown when the request can't be executed.</exception>
        public void ReceiveAddAgentsByRequest(AddAgentsRequest addAgentsRequest)
        {
            _logger.Debug("Started receiving agents by pairing request from the master core '{0}' ({1})'.", this._remoteMasterCoreConfiguration.HostName, this._remoteMasterCoreConfiguration.Id);

            // The request path is allowed only for a core that sent a pairing request; a core
            // paired by demand must use ReceiveAddAgentsByDemand.
            if (!this.WasRequested)
            {
                var exceptionMessage = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.FailedToExecuteRequestCoreDemanded, this.DisplayName);

                _logger.Error(ReplicationLocalization.FailedToExecuteRequestCoreDemanded, this.DisplayName);

                throw new InvalidOperationException(exceptionMessage);
            }

            // Accepts both an established core asking for more agents and a core whose pairing is
            // still pending; denied, ignored, removed and other states are refused.
            if (this.State != ReplicationPairingState.ReplicationEstablished && this.State != ReplicationPairingState.PairingPending)
            {
                var exceptionMessage = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.FailedToExecuteRequestReplicationIsNotEstablished, this.DisplayName);

                _logger.Error(ReplicationLocalization.FailedToExecuteRequestReplicationIsNotEstablished, this.DisplayName);

                throw new InvalidOperationException(exceptionMessage);
            }

            // When the caller filled only Agents, each plain agent info is wrapped into a request
            // entry that has only AgentInfo set. The incoming request object itself is modified.
            if (addAgentsRequest.RequestedAgents == null)
            {
                var requestedAgents = addAgentsRequest.Agents.Select(agent => new ReplicatedAgentByRequest
                                                                              {
                                                                                  AgentInfo = agent
                                                                              }).ToList();

                addAgentsRequest.RequestedAgents = new ReplicatedAgentByRequestCollection(requestedAgents);
            }

            // Agents are added as PairingPending, so no local replicated agent is created yet. An
            // id that is already established is left as it is, and a stored entry in any other
            // state is replaced.
            this.AddReplicatedAgents(addAgentsRequest.RequestedAgents, ReplicationPairingState.PairingPending);

            var isInPairingPendingState = this._replicatedAgents.Any(x => x.Value.PairingState == ReplicationPairingState.PairingPending);

            // Example: an established core that receives only agents it already replicates has no
            // pending agent after the add, so the request is marked established and nothing waits
            // for approval. If even one new agent was added, it stays pending. The Any check keeps
            // an empty agent set from counting as established.
            if (this._remoteMasterCoreConfiguration.State == ReplicationPairingState.ReplicationEstablished && !isInPairingPendingState && this._replicatedAgents.Any())
            {
                this._remoteMasterCoreConfiguration.PairingRequestConfiguration.RequestState =
                    ReplicationPairingState.ReplicationEstablished;
            }
            else
            {
                // When no pairing request configuration exists yet, a pending one with a fresh id
                // is created so that GetPendingPairingRequest has an id to report.
                if (this._remoteMasterCoreConfiguration.PairingRequestConfiguration != null)
                {
                    this._remoteMasterCoreConfiguration.PairingRequestConfiguration.RequestState = ReplicationPairingState.PairingPending;
                }
                else
                {
                    this._remoteMasterCoreConfiguration.PairingRequestConfiguration = new ReplicationPairingRequestConfiguration()
                                                                                        {
                                                                                            RequestState = ReplicationPairingState.PairingPending,
                                                                                            Id = Guid.NewGuid()
                                                                                        };
                }
            }
            
            this.OnConfigurationChanged();

            // Raised after the configuration change so the event reports a request that is already
            // stored.
            this.EventGenerator.GenerateEvent<AgentReplicationRequestReceivedFromRemoteMasterCoreEvent, RemoteMasterCoreEventDetailsInfo>(
                    new RemoteMasterCoreEventDetailsInfo(this._remoteMasterCoreConfiguration.Id));

            _logger.Debug("Finished receiving agents by pairing request from the master core '{0}' ({1})'.", this._remoteMasterCoreConfiguration.HostName, this._remoteMasterCoreConfiguration.Id);
        }

        /// <summary>
        /// Finds a volume image replication session.
        /// </summary>
        /// <param name="sessionId">The session id.</param>
        /// <returns>Volume image replication session if any were found.</returns>
        /// <exception cref="ArgumentException">A volume image replication session was not found.</exception>
        public IVolumeImageReplicationSessionBase FindVolumeImageReplicationSession(Guid sessionId)
        {
            // The session manager is searched by id; a missing session becomes an
            // ArgumentException with a localized message instead of a null return.
            var volumeImageReplicationSession = this.VolumeImageReplicationSessionManager.Find(sessionId);

            if (volumeImageReplicationSession == null)
            {
                string exceptionMessage = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.VolumeImageReplicationSessionWasNotFound, sessionId);

                _logger.Error(ReplicationLocalization.VolumeImageReplicationSessionWasNotFound, sessionId);
                throw new ArgumentException(exceptionMessage);
            }

            return volumeImageReplicationSession;
        }

        /// <summary>
        /// Check if replication available.
        /// </summary>
        /// <returns>True if replication is available, otherwise - false.</returns>
        public bool IsReplicationAvailable()
        {
            // Both conditions are needed. An established pairing whose master has not synced
            // within the timeout reports unavailable, and so does a syncing master whose pairing
            // is not established.
            return this.State == ReplicationPairingState.ReplicationEstablished && this._isInSyncState;
        }

        /// <summary>
        /// Receive the demanded agents.
        /// </summary>
        /// <param name="addAgentsDemand">The by demand add agents demand.</param>
        /// <exception cref="InvalidOperationException">Thrown when the request can't be executed.</exception>
        public void ReceiveAddAgentsByDemand(AddAgentsDemand addAgentsDemand)
        {
            _logger.Debug("Started receiving agents by pairing demand from the master core '{0}' ({1})'.", this._remoteMasterCoreConfiguration.HostName, this._remoteMasterCoreConfiguration.Id);

            // Mirrors the check in ReceiveAddAgentsByRequest: a core that sent a pairing request
            // cannot receive agents by demand.
            if (this.WasRequested)
            {
                string exceptionMessage = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.FailedToExecuteDemandCoreWasRequested, this.DisplayName);

                _logger.Error(ReplicationLocalization.FailedToExecuteDemandCoreWasRequested, this.DisplayName);

                throw new InvalidOperationException(exceptionMessage);
            }

            if (this.State != ReplicationPairingState.ReplicationEstablished && this.State != ReplicationPairingState.PairingPending)
            {
                string exceptionMessage = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.FailedToExecuteDemandCoreReplicationStateIsNotEstablished, this.DisplayName);

                _logger.Error(ReplicationLocalization.FailedToExecuteDemandCoreReplicationStateIsNotEstablished, this.DisplayName);

                throw new InvalidOperationException(exceptionMessage);
            }

            // When the caller filled only Agents, each entry is turned into a demand entry holding
            // its agent info and repository id. The incoming demand object itself is updated.
            if (addAgentsDemand.DemandedAgents == null)
            {
                var demandedAgents = addAgentsDemand.Agents.Select(agent => new ReplicatedAgentByDemand
                                                                            {
                                                                                AgentInfo = agent.AgentInfo,
                                                                                RepositoryId = agent.RepositoryId
                                                                            }).ToList();

                addAgentsDemand.DemandedAgents = new ReplicatedAgentByDemandCollection(demandedAgents);
            }

            // Demanded agents are established at once, so each one goes through
            // CreateReplicatedAgent with its repository id. An agent that fails is logged, raised
            // as an event and skipped without stopping the others.
            this.AddReplicatedAgents(addAgentsDemand.DemandedAgents, ReplicationPairingState.ReplicationEstablished);
            
            this.OnConfigurationChanged();

            _logger.Debug("Finished receiving agents by pairing request from the master core '{0}' ({1})'.", this._remoteMasterCoreConfiguration.HostName, this._remoteMasterCoreConfiguration.Id);
        }

        /// <summary>
        /// Delete the specified agent.
        /// </summary>
        /// <param name="agentId">The agent's identifier.</param>
        /// <param name="deleteRecoveryPoints">Specified whether to delete recovery points.</param>
        /// <exception cref="ArgumentException">Thrown when agent wasn't found.</exception>
        public void DeleteAgent(Guid agentId, bool deleteRecoveryPoints)
        {
            // Throws ArgumentException for an unknown id before anything is changed.
            var agent = this.FindReplicatedAgentByIdWithVerify(agentId);
            
            // Captured before agent.Delete runs, so the event decision below uses the state the
            // agent had beforehand.
            var currentState = agent.PairingState;

            agent.Delete(deleteRecoveryPoints);

            _logger.Debug("The remote master agent '{0}' ({1}) that belongs to the remote master core '{2}' ({3}), has been deleted from replication.", agent.DisplayName, agent.Id, this._remoteMasterCoreConfiguration.HostName, this._remoteMasterCoreConfiguration.Id);

            // Agents that were only pending, or already removed from replication, are deleted
            // without an event; any other prior state raises a deletion event.
            if (currentState != ReplicationPairingState.PairingPending && currentState != ReplicationPairingState.RemovedFromReplication)
            {
                this.EventGenerator.GenerateEvent<DeleteAgentFromRemoteMasterCoreEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(agentId));
            }
        }

        /// <summary>
        /// Find the replicated agent by Id (GUID).
        /// </summary>
        /// <param name="agentId">The agent Id.</param>
        /// <returns>Found agent.</returns>
        /// <exception cref="ArgumentException">Agent wasn't found.</exception>
        public IRemoteReplicatedMasterAgent FindReplicatedAgentByIdWithVerify(Guid agentId)
        {
            // Wraps the null-returning lookup so callers get a localized ArgumentException naming
            // the missing id.
            var agent = this.FindReplicatedAgentById(agentId);

            if (agent == null)
            {
                throw new ArgumentException(SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.AgentWithIdWasNotFound, agentId));
            }

            return agent;
        }

        /// <summary>
        /// Replaces the remote replicated master agents host.
        /// </summary>
        /// <param name="info">The remote replicated master core info.</param>
        public void ReplaceRemoteReplicatedMasterAgents(RemoteCoreSummaryInfo info)
        {
            // A target with this core's own id is ignored, so agents are never moved onto the core
            // they already belong to.
            if (info.Id == this.Id)
            {
                return;
            }

            // Selects local replicated agents whose ReplicatedFromCoreId is this core. The query
            // is lazy and is evaluated by the foreach below.
            var agents = AgentService.AgentsProvider.ReplicatedAgents.Values.Where(x => x.ReplicatedFromCoreId == Id);

            foreach (var agent in agents)
            {
                // Repoints the local agent at the new master before this core drops its own entry
                // for it.
                agent.ChangeAgentReplicatedCoreInfo(info);

                _logger.Debug(
                    "The remote master core has been changed for the remote master agent '{0}' ({1}). Old master core '{2}' ({3}) ; New master core '{4}' ({5}).",
                    agent.DisplayName,
                    agent.Id,
                    this._remoteMasterCoreConfiguration.HostName,
                    this._remoteMasterCoreConfiguration.Id,
                    info.HostName,
                    info.Id);

                // Each such local agent is expected to have an entry in this core's dictionary.
                // Otherwise FindReplicatedAgentById returns null and RemoveAgent throws
                // ArgumentNullException. Removal also deletes the agent's entry from this core's
                // configuration.
                this.RemoveAgent(this.FindReplicatedAgentById(agent.Id));
            }
        }

        /// <summary>
        /// Copy the replicated master agents from the other master core.
        /// </summary>
        /// <param name="sourceRemoteMasterCore">The source master core.</param>
        public void AddReplicatedAgentsFromRemoteMasterCore(IRemoteMasterCore sourceRemoteMasterCore)
        {
            _logger.Debug("Adding replicated agents from the remote master core '{0}' ({1}).", sourceRemoteMasterCore.DisplayName, sourceRemoteMasterCore.Id);

            // A source with this core's own id is ignored.
            if (sourceRemoteMasterCore.Id == this.Id)
            {
                return;
            }

            // The agent infos are captured first because ReplaceRemoteReplicatedMasterAgents, as
            // implemented in this class, removes the source's agents from its dictionary; reading
            // them afterwards would miss them.
            var replicatedAgents = sourceRemoteMasterCore.ReplicatedAgents.Select(x => x.AgentInfoAndStatus).ToList();
            
            // Passing this core's summary repoints the local replicated agents from the source
            // core to this one.
            sourceRemoteMasterCore.ReplaceRemoteReplicatedMasterAgents(this.GetRemoteCoreSummaryInfo());

            foreach (var replicatedAgent in replicatedAgents)
            {
                // Uses the single-argument AddReplicatedAgent, so no local agent is created here;
                // each info keeps the pairing state it had on the source.
                this.AddReplicatedAgent(replicatedAgent);
            }
        }
        /// <inheritdoc />
        protected override void CoreAddedToReplicationEventHandler(object sender, RemoteCoreEventArgs remoteCoreEventArgs)
        {
            //  do nothing
        }
        #endregion

        #region Methods

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing">
        /// Indicates whether to dispose managed resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // The _disposed flag makes repeated Dispose calls skip this block, while base.Dispose
            // is still called every time.
            if (disposing && !this._disposed)
            {
                this.AgentsServiceEventsProvider.AgentDeleted -= this.OnDeleteReplicatedAgentsEventHandler;

                // Timer.Dispose(WaitHandle) signals the handle once all queued MonitorSync
                // callbacks have finished. Waiting on it ensures no callback still runs when
                // disposal completes.
                using (var waitHandle = new ManualResetEvent(false))
                {
                    this._syncTimer.Dispose(waitHandle);
                    waitHandle.WaitOne();
                }
                // After this the dictionary is gone, so members that read it must not be called on
                // a disposed instance.
                this._replicatedAgents = null;
                
                this._disposed = true;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Adding the replicated agents.
        /// </summary>
        /// <param name="agentsCollection">The agents collection.</param>
        /// <param name="pairingState">The state of pairing.</param>
        private void AddReplicatedAgents(IEnumerable<ReplicatedAgentByDemand> agentsCollection, ReplicationPairingState pairingState)
        {
            // The demand entry's repository id and safe-data-storing flag are passed separately to
            // the three-argument overload, which uses them only when it creates a local agent.
            foreach (var agent in agentsCollection)
            {
                this.AddReplicatedAgent(new RemoteCoreAgentInfoStatus()
                                            {
                                                AgentInfo = agent.AgentInfo,
                                                PairingState = pairingState,
                                                IsCluster = agent.IsCluster,
                                                ParentClusterAgentId = agent.ParentClusterId,
                                                ParentAgentId = agent.ParentAgentId,
                                                EncryptionKeyId = agent.EncryptionKeyId,
                                                MachineFlags = agent.MachineFlags
                                            }, agent.RepositoryId, agent.EnableSafeDataStoring);
            }
        }

        /// <summary>
        /// Adding the requested agents.
        /// </summary>
        /// <param name="agentsCollection">The agents collection.</param>
        /// <param name="pairingState">The state of pairing.</param>
        private void AddReplicatedAgents(IEnumerable<ReplicatedAgentByRequest> agentsCollection, ReplicationPairingState pairingState)
        {
            // Request entries go straight to the one-argument overload. Whatever pairingState is
            // passed, no local replicated agent is created and no failure is caught here.
            foreach (var agent in agentsCollection)
            {
                this.AddReplicatedAgent(new RemoteCoreAgentInfoStatus()
                                        {
                                            AgentInfo = agent.AgentInfo,
                                            PairingState = pairingState,
                                            IsCluster = agent.IsCluster,
                                            ParentClusterAgentId = agent.ParentClusterId,
                                            ParentAgentId = agent.ParentAgentId,
                                            EncryptionKeyId = agent.EncryptionKeyId,
                                            EnableSafeDataStoring = agent.EnableSafeDataStoring,
                                            MachineFlags = agent.MachineFlags
                                        });
            }
        }

        /// <summary>
        /// Adds the replicated agent.
        /// </summary>
        /// <param name="agentInfoStatus">The replicated agent.</param>
        /// <param name="repositoryId">The repository Id.</param>
        /// <param name="enableSafeDataStoring">The safe data storing.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want to catch all.")]
        private void AddReplicatedAgent(RemoteCoreAgentInfoStatus agentInfoStatus, Guid repositoryId, bool enableSafeDataStoring)
        {
            try
            {
                // Only established agents get a local replicated agent. Pending ones exist only in
                // this core's dictionary and configuration until they are approved.
                if (agentInfoStatus.PairingState == ReplicationPairingState.ReplicationEstablished)
                {
                    this.CreateReplicatedAgent(agentInfoStatus, repositoryId, enableSafeDataStoring);
                }

                this.AddReplicatedAgent(agentInfoStatus);
            }
            catch (Exception e)
            {
                // Any failure, such as an agent replicated from another core or a malformed host
                // URI, is swallowed. The status is marked Unpaired, the error is logged and raised
                // as an event, and the caller's loop continues with the next agent. If
                // CreateReplicatedAgent threw, the agent was never added to the dictionary.
                agentInfoStatus.PairingState = ReplicationPairingState.Unpaired;
                _logger.DebugException(e, string.Format(System.Globalization.CultureInfo.InvariantCulture, "Failed to add agent '{0}' ({1})", agentInfoStatus.AgentInfo.DisplayName, agentInfoStatus.AgentInfo.Id));
                this.EventGenerator.GenerateEvent<AddingAgentToRemoteSlaveCoreFailedEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(agentInfoStatus.AgentInfo.DisplayName)
                                                                                                                                 {
                                                                                                                                     ErrorDetails = new WCFClientBase.ServerError(e)
                                                                                                                                 });
            }
        }

        /// <summary>
        /// Adds the replicated agent.
        /// </summary>
        /// <param name="agentInfo">The agent info.</param>
        private void AddReplicatedAgent(RemoteCoreAgentInfoStatus agentInfo)
        {
            var existingAgent = this.FindReplicatedAgentById(agentInfo.AgentInfo.Id);

            if (existingAgent != null)
            {
                // An existing entry that is not established (for example pending, denied or
                // ignored) is dropped and then recreated below from the new info. This is how a
                // pending agent becomes established on approval.
                if (existingAgent.PairingState != ReplicationPairingState.ReplicationEstablished)
                {
                    this.RemoveAgent(existingAgent);
                }
                else
                {
                    IReplicatedAgent replicatedAgent;

                    // For an established entry nothing is recreated. Only the matching local
                    // replicated agent, if one exists, is brought in line with this core and the
                    // incoming display name.
                    if (this.AgentService.AgentsProvider.ReplicatedAgents.TryGetValue(existingAgent.Id, out replicatedAgent))
                    {
                        // The local agent still points at another master: it is moved to this core
                        // and renamed when the incoming name differs. The in-memory entry then
                        // copies whatever name the local agent ends up with.
                        if (replicatedAgent.ReplicatedFromCoreId != this.Id)
                        {
                            replicatedAgent.ChangeAgentReplicatedCoreInfo(this.GetRemoteCoreSummaryInfo());

                            if (replicatedAgent.DisplayName != agentInfo.AgentInfo.DisplayName)
                            {
                                replicatedAgent.ChangeAgentName(agentInfo.AgentInfo.DisplayName);
                            }

                            if (existingAgent.DisplayName != replicatedAgent.DisplayName)
                            {
                                existingAgent.DisplayName = replicatedAgent.DisplayName;
                            }
                        }
                        else
                        {
                            // The agent is already replicated from this core, so the incoming
                            // display name is applied through AgentService and mirrored onto the
                            // in-memory entry.
                            this.AgentService.ChangeAgentDisplayName(replicatedAgent, agentInfo.AgentInfo.DisplayName);
                            existingAgent.DisplayName = agentInfo.AgentInfo.DisplayName;
                        }
                    }
                    
                    _logger.Debug("Agent '{0}' ({1}) with same Id already exist.", agentInfo.AgentInfo.DisplayName, agentInfo.AgentInfo.Id);
                    // Returns before the configuration is touched, so the existing entry keeps its
                    // pairing state and no duplicate lands in the configuration's agent list.
                    return;
                }
            }

            // The in-memory agent and its configuration entry are added together, and
            // OnConfigurationChanged is called once both exist.
            this.CreateReplicatedMasterAgent(agentInfo);
            this._remoteMasterCoreConfiguration.Agents.Add(agentInfo);
            this.OnConfigurationChanged();

            _logger.Debug("The remote master agent '{0}' ({1}) has been added.", agentInfo.AgentInfo.DisplayName, agentInfo.AgentInfo.Id);
        }

        /// <summary>
        /// Create agent.
        /// </summary>
        /// <param name="agentInfo">The agent info.</param>
        /// <param name="repositoryId">The repository Id.</param>
        /// <param name="enableSafeDataStoring">The safe data storing.</param>
        private void CreateReplicatedAgent(RemoteCoreAgentInfoStatus agentInfo, Guid repositoryId, bool enableSafeDataStoring)
        {
            IReplicatedAgent localAgent;
            // The local agent store is searched by the incoming agent id to decide between
            // reusing, rejecting or creating a replicated agent.
            if (this.AgentService.AgentsProvider.ReplicatedAgents.TryGetValue(agentInfo.AgentInfo.Id, out localAgent))
            {
                // The agent is already replicated from this core, so nothing is created; only a
                // missing repository is filled in from the resolved repository id.
                if (localAgent.ReplicatedFromCoreId == this.Id)
                {
                    _logger.Debug("Agent {0}({1}) is already replicated from master core with id {2} ", localAgent.DisplayName, localAgent.Id, localAgent.ReplicatedFromCoreId);

                    if (localAgent.Repository == null)
                    {
                        localAgent.SetReplicatedAgentRepository(this.AgentService.GetRealRepositoryId(localAgent.Id, repositoryId));
                    }
                }
                else
                {
                    _logger.Debug("Agent {0}({1}) now will be replicated from core with id {2} ", localAgent.DisplayName, localAgent.Id, localAgent.ReplicatedFromCoreId);

                    // An agent replicated from a different core is not taken over here. The
                    // exception is caught in the three-argument AddReplicatedAgent, which marks
                    // the agent Unpaired.
                    throw new ReplicationException(SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.AgentIsReplicatedFromAnotherCore, this.WhiteLabelingService.WhiteLabelingInfo.AgentProductName, localAgent.DisplayName, this.WhiteLabelingService.WhiteLabelingInfo.CoreProductName));
                }
            }
            else
            {
                // A blank host URI becomes null. A non-blank one must parse as an absolute URI, or
                // the Uri constructor throws UriFormatException, which the caller catches. The
                // server thumbprint is this core's stored client certificate thumbprint, and the
                // timestamp is the current UTC time formatted with the invariant culture.
                var protectionSettings = new AgentProtectionSettings
                                             {
                                                 HostUri = !string.IsNullOrWhiteSpace(agentInfo.AgentInfo.HostUri) ? new Uri(agentInfo.AgentInfo.HostUri) : null,
                                                 DisplayName = agentInfo.AgentInfo.DisplayName,
                                                 AgentType = AgentType.Replicated,
                                                 ServerCertificateThumbprint = this.ClientCertificateThumbprint,
                                                 ProtectionTimestamp = DateTime.UtcNow.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                                 IsCluster = agentInfo.IsCluster,
                                                 ParentClusterAgentId = agentInfo.ParentClusterAgentId,
                                                 ParentAgentId = agentInfo.ParentAgentId,
                                                 MachineFlags = agentInfo.MachineFlags
                                             };

                // The repository is resolved through AgentService.GetRealRepositoryId from the
                // repository id the master sent, and the agent is linked to this core through its
                // summary info.
                var replicatedAgent = this.ReplicatedAgentsService.AddReplicatedAgent(protectionSettings, agentInfo.AgentInfo.Id, this.GetRemoteCoreSummaryInfo(), this.AgentService.GetRealRepositoryId(agentInfo.AgentInfo.Id, repositoryId), enableSafeDataStoring);

                // The stored info takes the display name of the agent the service returned, so
                // later name comparisons in AddReplicatedAgent start from the same value.
                agentInfo.AgentInfo.DisplayName = replicatedAgent.DisplayName;
            }
        }

        /// <summary>
        /// Replaces the agents pairing state
        /// </summary>
        /// <param name="oldState">The old state.</param>
        /// <param name="newState">The new pairing state.</param>
        private void ReplaceAgentsState(ReplicationPairingState oldState, ReplicationPairingState newState)
        {
            // Works on a snapshot and changes only agents in exactly oldState; all others keep
            // their state. Example: with agents in PairingPending, ReplicationEstablished and
            // PairingPending, replacing PairingPending with Ignored updates the first and third.
            foreach (var agent in this._replicatedAgents.Values.ToArray())
            {
                if (agent.PairingState == oldState)
                {
                    agent.UpdatePairingState(newState);
                }
            }
        }
        
        /// <summary>
        /// Removes the specified agent.
        /// </summary>
        /// <param name="agent">The agent to be removed.</param>
        private void RemoveAgent(IRemoteReplicatedMasterAgent agent)
        {
            // A null agent, which callers can get from FindReplicatedAgentById, is rejected before
            // any state is touched.
            if (agent == null)
            {
                throw new ArgumentNullException("agent", ReplicationLocalization.AgentIsNull);
            }

            try
            {
                // Unsubscribes first, so a removed agent's later configuration changes no longer
                // reach this core.
                agent.ConfigurationChanged -= this.OnConfigurationChanged;

                IRemoteReplicatedMasterAgent temp;
                // TryRemove does nothing when the id is already gone, so removing twice does not
                // fail at this step.
                this._replicatedAgents.TryRemove(agent.Id, out temp);

                // SingleOrDefault returns null when the configuration has no entry for the id and
                // throws InvalidOperationException when it has more than one. That exception is
                // logged and rethrown below.
                var agentInfo =
                    this._remoteMasterCoreConfiguration.Agents.SingleOrDefault(
                        x => x.AgentInfo.Id == agent.AgentInfoAndStatus.AgentInfo.Id);
                if (agentInfo != null)
                {
                    this._remoteMasterCoreConfiguration.Agents.Remove(agentInfo);
                }

                _logger.Debug("The remote master agent '{0}' ({1}) has been removed.", agent.DisplayName, agent.Id);
                this.OnConfigurationChanged();
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Failed to remove replicated agent '{0}' ({1}).", agent.DisplayName, agent.Id);
                // The exception is rethrown unchanged after logging, so callers still see the
                // failure.
                throw;
            }
        }
        
        /// <summary>
        /// Creates the replicated master agent.
        /// </summary>
        /// <param name="agent">The agent.</param>
        private void CreateReplicatedMasterAgent(RemoteCoreAgentInfoStatus agent)
        {
            // The injected factory builds the agent with this core passed in as its owner.
            var replicationAgent = this.RemoteReplicatedMasterAgentFactory.Create(this, agent);

            replicationAgent.ConfigurationChanged += this.OnConfigurationChanged;

            // TryAdd returns false and keeps the existing entry if the id is already present, so
            // callers must remove any earlier entry for the id first.
            this._replicatedAgents.TryAdd(replicationAgent.Id, replicationAgent);   
        }

        /// <summary>
        /// Creates the agents from core configuration.
        /// </summary>
        private void CreateAgentsFromConfiguration()
        {
            // Every stored agent gets an in-memory object whatever its pairing state, without
            // creating local agents or changing the stored list.
            foreach (var agent in this._remoteMasterCoreConfiguration.Agents)
            {
                this.CreateReplicatedMasterAgent(agent);
            }
        }

        /// <summary>
        /// Handle the event of agent deletion.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="agentEventArgs">The agent event arguments.</param>
        private void OnDeleteReplicatedAgentsEventHandler(object sender, AgentEventArgs agentEventArgs)
        {
            // Deletions of local agents are ignored; only other agent types are matched against
            // this core's agents.
            if (agentEventArgs.Agent.AgentType == AgentType.Local)
            {
                return;
            }

            var agent = this.FindReplicatedAgentById(agentEventArgs.Agent.Id);

            // An agent missing from this core's dictionary is ignored, so DeleteAgent below cannot
            // throw for an unknown id.
            if (agent == null)
            {
                return;
            }

            // Passes false, so recovery points are not deleted through this path.
            this.DeleteAgent(agentEventArgs.Agent.Id, false);
        }

        /// <summary>
        /// Based on responding for incoming request, generates the appropriate event.
        /// </summary>
        private void ReportRequestStatusChangedEvent()
        {
            // Any request state other than established or denied raises no event.
            if (this.RequestState == ReplicationPairingState.ReplicationEstablished)
            {
                this.EventGenerator.GenerateEvent<IncomingReplicationRequestGrantedEvent, RemoteMasterCoreEventDetailsInfo>(new RemoteMasterCoreEventDetailsInfo(this.Id));
            }
            else if (this.RequestState == ReplicationPairingState.ReplicationDenied)
            {
                this.EventGenerator.GenerateEvent<IncomingReplicationRequestDeniedEvent, RemoteMasterCoreEventDetailsInfo>(new RemoteMasterCoreEventDetailsInfo(this.Id));
            }
        }

        /// <summary>
        /// Monitor sync state.
        /// </summary>
        /// <param name="state">The sync timer state.</param>
        private void MonitorSync(object state)
        {
            // Example: with the last sync 3 minutes ago, the elapsed time is within the 5-minute
            // timeout and the flag becomes true; at 6 minutes it becomes false. Before any sync,
            // _lastSyncDate is MinValue and the flag stays false.
            lock (this._syncLock)
            {
                var amountOfTimeFromLastSync = DateTime.UtcNow - this._lastSyncDate;

                this._isInSyncState = amountOfTimeFromLastSync <= this._syncTimeout;
            }
        }

        /// <summary>
        /// When responding to agents of a pairing request, generates the appropriate event.
        /// </summary>
        private void ReportRequestAgentsStatusChangedEvent()
        {
            // The pending agents are captured before ReplaceAgentsState changes them, so each one
            // raises exactly one denied event.
            var requestedAgents = this._replicatedAgents.Values.Where(x => x.PairingState == ReplicationPairingState.PairingPending).ToArray();

            foreach (var agent in requestedAgents)
            {
                this.EventGenerator.GenerateEvent<AddingAgentToReplicationDeniedEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(agent.DisplayName));
            }

            // Runs after the events, so the captured agents are the ones moved from PairingPending
            // to ReplicationDenied.
            this.ReplaceAgentsState(ReplicationPairingState.PairingPending, ReplicationPairingState.ReplicationDenied);
        }
        #endregion
    }
}
