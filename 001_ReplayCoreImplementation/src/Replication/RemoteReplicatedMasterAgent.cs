/*
 * Represents, on the core that receives replicated data, one protected machine whose recovery
 * points come from a remote master core, and answers the calls that master makes for it. A remote
 * replication background job is started or synced here, and its id is kept so that later
 * per-session transfer, rollup, deletion and metadata calls can be routed to the matching child
 * job of that active job. A parallel path without job ids drives the volume image replicator and
 * separate executors directly. The shared _agentInfoAndStatus record holds pairing state, local
 * and remote pause flags and replication mode, and changes to it are announced through
 * ConfigurationChanged. Initialize must run after the dependency properties are filled and before
 * any session call, because it creates the replicator and fixes the replication mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.Utilities;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Core.Implementation.Diagnostics;
using Replay.Core.Implementation.Replication.Jobs;
using Replay.Core.Implementation.Repositories.Jobs;
using Replay.Core.Implementation.Replication.VolumeImage;
using Replay.Core.Implementation.Storage;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Configuration;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Transfer;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Replication
{
    /// <summary>
    /// Each instance is bound to one master core and one agent entry: Id comes from the agent info
    /// and CoreId from the master core, and most lookups into AgentsProvider and
    /// RecoveryPointsProvider are keyed by Id.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "I know")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Not now")]
    public class RemoteReplicatedMasterAgent : IRemoteReplicatedMasterAgent
    {
        /// <summary>
        /// Mutable pairing and replication record shared with whoever built this instance; most
        /// changes to it here are followed by OnConfigurationChanged so subscribers see the new
        /// values.
        /// </summary>
        private readonly RemoteCoreAgentInfoStatus _agentInfoAndStatus;
        /// <summary>
        /// Source of CoreId, the master's connection state and its summary info, which decides the
        /// replication mode and the first check in VerifyReplicationAbility.
        /// </summary>
        private readonly IRemoteMasterCore _masterCore;
        /// <summary>
        /// Serializes starting and syncing the replication job and starting its child jobs, so two
        /// requests cannot both replace or look up the tracked job at the same moment.
        /// </summary>
        private readonly object _lockJob;
        /// <summary>
        /// Created once in Initialize and used by the session calls that arrive with an empty job
        /// id, or whose child job is not a transfer job.
        /// </summary>
        private IRemoteVolumeImagesReplicator _remoteVolumeImagesReplicator;
        /// <summary>
        /// Stays null until the first HandleStartRollup; while null, progress queries report
        /// Completed and cancel calls do nothing.
        /// </summary>
        private IRemoteRollupExecutor _remoteRollupExecutor;
        /// <summary>
        /// Stays null until the first HandleStartVolumeImagesDeletion; each start replaces it with
        /// a fresh executor.
        /// </summary>
        private IRemoteVolumeImagesDeleter _remoteVolumeImagesDeleter;
        /// <summary>
        /// Stays null until the first HandleStartMetadataUpdate; each start replaces it with a
        /// fresh updater.
        /// </summary>
        private IRemoteMetadataUpdater _remoteMetadataUpdater;
        /// <summary>
        /// Set only by UpdateJobInfo and echoed unchanged in GetInfo.
        /// </summary>
        private BackgroundJobInfo _jobInfo;
        /// <summary>
        /// Guid.Empty until StartRemoteReplicationJob runs; FindChildJob and
        /// IsRunningReplicationJob look only at the active job with this id, so a new start
        /// redirects all child-job routing to the new job.
        /// </summary>
        private Guid _remoteReplicationJobId;
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Master cores at or above 6.0.0 whose agent supports rollup are switched to O3EDirect
        /// mode in InitializeReplicationMode; lower or unknown versions get replication disabled.
        /// </summary>
        private readonly Version _disparateReplicationModeMinSupportedVerison = new Version(6, 0, 0);

        /// <summary>
        /// Only stores the collaborators; the dependency properties are set afterwards and
        /// Initialize has to be called before the members that use them.
        /// </summary>
        public RemoteReplicatedMasterAgent(IRemoteMasterCore masterCore, RemoteCoreAgentInfoStatus agentInfoAndStatus)
        {
            _agentInfoAndStatus = agentInfoAndStatus;
            _masterCore = masterCore;
            _lockJob = new object();
        }

        #region IRemoteAgent Implementation

        public Guid CoreId
        {
            get { return _masterCore.Id; }
        }

        public Guid Id
        {
            get { return _agentInfoAndStatus.AgentInfo.Id; }
        }

        public string DisplayName
        {
            get { return _agentInfoAndStatus.AgentInfo.DisplayName; }
            // Renaming the agent raises ConfigurationChanged so the new name is picked up by
            // subscribers.
            set
            {
                _agentInfoAndStatus.AgentInfo.DisplayName = value;
                OnConfigurationChanged();
            }
        }

        public IRemoteMasterCore RemoteMasterCore
        {
            get
            {
                return _masterCore;
            }
        }

        /// <summary>
        /// True while any of the three executors reports Running or the tracked replication job is
        /// still active and not done.
        /// </summary>
        public bool IsRunningReplication
        {
            get
            {
                return IsRunningRollup || IsRunningVolumeImagesDeletion || IsRunningMetadataUpdate || IsRunningReplicationJob;
            }
        }

        /// <summary>
        /// Guid.Empty when the agent is not known to AgentsProvider or has no repository attached.
        /// </summary>
        public Guid RepositoryId
        {
            get
            {
                IAgent agent;
                if (AgentsProvider.AllKnownAgents.TryGetValue(Id, out agent))
                {
                    if (agent.Repository != null)
                    {
                        return agent.Repository.Id;
                    }
                }

                return Guid.Empty;
            }
        }

        /// <summary>
        /// Pairing state of this agent, which VerifyReplicationAbility checks separately from the
        /// master core's own state.
        /// </summary>
        public ReplicationPairingState PairingState { get { return _agentInfoAndStatus.PairingState; } }

        public RemoteCoreAgentInfoStatus AgentInfoAndStatus { get { return _agentInfoAndStatus; } }

        /// <summary>
        /// False both when no rollup was ever started here and when the last executor has left the
        /// Running status.
        /// </summary>
        private bool IsRunningRollup
        {
            get
            {
                return _remoteRollupExecutor != null && _remoteRollupExecutor.Status.Status == JobStatus.Running;
            }
        }

        private bool IsRunningMetadataUpdate
        {
            get
            {
                return _remoteMetadataUpdater != null && _remoteMetadataUpdater.Status.Status == JobStatus.Running;
            }
        }

        private bool IsRunningVolumeImagesDeletion
        {
            get
            {
                return _remoteVolumeImagesDeleter != null && _remoteVolumeImagesDeleter.Status.Status == JobStatus.Running;
            }
        }

        /// <summary>
        /// Looks up the active job by _remoteReplicationJobId, so it is false before any job has
        /// been started and after the job leaves the active list.
        /// </summary>
        private bool IsRunningReplicationJob
        {
            get
            {
                var remoteReplicationJob = GetActiveRemoteReplicationJob();
                return remoteReplicationJob != null && !remoteReplicationJob.IsDone;
            }
        }

        /// <summary>
        /// Raised synchronously by OnConfigurationChanged whenever the agent record changes in a
        /// way listeners should see.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is not a UI event")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1009:DeclareEventHandlersCorrectly", Justification = "This is not a UI event")]
        public event Action ConfigurationChanged;
        #endregion

        #region Dependencies

        /// <summary>
        /// The dependency properties below are assigned from outside after construction; Initialize
        /// relies on them being set already.
        /// </summary>
        [ExternalDependency]
        public IReplicationServiceInternal ReplicationServiceInternal { get; set; }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IAgentJobsCanceler AgentJobsCanceler { get; set; }

        [ExternalDependency]
        public IWhiteLabelingService WhiteLabelingService { get; set; }

        [ExternalDependency]
        public IRemoteReplicationChildJobsFactory RemoteReplicationChildJobsFactory { get; set; }

        [ExternalDependency]
        public IBackgroundJobService BackgroundJobService { get; set; }

        [ExternalDependency]
        public IRemoteVolumeImagesReplicatorFactory RemoteVolumeImagesReplicatorFactory { get; set; }

        [ExternalDependency]
        public IAgentsServiceImplementation AgentsServiceImplementation { get; set; }

        [ExternalDependency]
        public IEventGenerator EventGenerator { get; set; }
        
        [ExternalDependency]
        public IRepositoriesMaintenanceManager RepositoriesMaintenanceManager { get; set; }

        [ExternalDependency]
        public IBackgroundJobsProvider BackgroundJobsProvider { get; set; }

        [ExternalDependency]
        public IBackgroundJobEventGenerator BackgroundJobEventGenerator { get; set; }

        [ExternalDependency]
        public IDvmRepositoryService DvmRepositoryService { get; set; }

        [ExternalDependency]
        public IO3ERepositoryService O3ERepositoryService { get; set; }

        #endregion

        #region Initialization

        /// <summary>
        /// Order matters: the replicator must exist before session calls arrive, and the completion
        /// handler is hooked before the first mode check so a later successful integrity check can
        /// re-run it.
        /// </summary>
        [InitializationMethod]
        public void Initialize()
        {
            _remoteVolumeImagesReplicator = RemoteVolumeImagesReplicatorFactory.Create();

            BackgroundJobEventGenerator.JobCompleted += JobFinishedEventHandler;

            InitializeReplicationMode();
        }
        #endregion

        #region Methods

        public Guid StartRemoteReplicationJob(RemoteReplicationJobRequest request)
        {
            lock (_lockJob)
            {
                // When another active replication job already covers any of the requested agents,
                // the call waits 11 seconds while still holding _lockJob, so other job starts and
                // syncs on this agent are held back for that time.
                if (BackgroundJobsProvider.GetActiveJobs<IRemoteReplicationJob>().Any(x => request.AgentIds.Contains(x.AgentId)))
                {
                    Thread.Sleep(TimeSpan.FromSeconds(11));

                    // Re-queries after the wait; if a matching job is still active, only the first
                    // one found is cancelled immediately before the new job is pushed.
                    var currentJob = BackgroundJobsProvider
                        .GetActiveJobs<IRemoteReplicationJob>()
                        .FirstOrDefault(x => request.AgentIds.Contains(x.AgentId));
                    if (currentJob != null)
                    {
                        _logger.Debug("Cancelling job with Id {0}", currentJob.Id);
                        currentJob.CancelImmediately();
                    }
                }

                // The pushed job is cast to IRemoteReplicationJob, so the service is expected to
                // create that kind of job for this request type.
                var remoteReplicationJob = (IRemoteReplicationJob)BackgroundJobService.PushJobToStart(request);

                // From here on FindChildJob and IsRunningReplicationJob follow the new job instead
                // of any earlier one.
                _remoteReplicationJobId = remoteReplicationJob.Id;
                return remoteReplicationJob.Id;
            }
        }

        /// <summary>
        /// Returns null when no job was started yet or the tracked job is no longer in the active
        /// list; FindChildJob turns that null into ExpiredReplicationException.
        /// </summary>
        private IRemoteReplicationJob GetActiveRemoteReplicationJob()
        {
            var rJob = BackgroundJobsProvider
                   .GetActiveJobs<IRemoteReplicationJob>()
                   .FirstOrDefault(x => x.Id == _remoteReplicationJobId);
            return rJob;
        }

        /// <summary>
        /// Same lookup as above but for an explicit id, used by the sync path where the caller
        /// names the job.
        /// </summary>
        private IRemoteReplicationJob GetActiveRemoteReplicationJob(Guid jobId)
        {
            var rJob = BackgroundJobsProvider
                   .GetActiveJobs<IRemoteReplicationJob>()
                   .FirstOrDefault(x => x.Id == jobId);
            return rJob;
        }

        /// <summary>
        /// If the named job is still active, its state is merged with the caller's info; otherwise
        /// the stored info of the finished job is returned, and only when that is also unknown does
        /// the call fail with ExpiredReplicationException.
        /// </summary>
        public BackgroundJobInfo SyncRemoteReplicationJob(RemoteSyncReplicationJobRequest requestSync)
        {
            lock (_lockJob)
            {
                var currentJob = GetActiveRemoteReplicationJob(requestSync.BackgroundJobInfo.Id);
                if (currentJob == null)
                {
                    var shortenJobInfo = BackgroundJobsProvider.GetInfoById(requestSync.BackgroundJobInfo.Id, false);

                    if (shortenJobInfo == null)
                    {
                        throw new ExpiredReplicationException(ReplicationLocalization.ReplicationJobExpired);
                    }
                    else
                    {
                        return shortenJobInfo;
                    }
                }
                else
                {
                    return currentJob.SyncRemoteReplicationJob(requestSync.BackgroundJobInfo);
                }
            }
        }

        /// <summary>
        /// Sends the bitmap of blocks already transferred for one volume and epoch; for an unknown
        /// agent or a repository that is not O3EDirect nothing is written to the output stream.
        /// </summary>
        public void GetTransferredBlocksForParticularVolumeImage(Guid volumeDriverId, uint epoch, Stream blocks)
        {
            IAgent agent;
            if (AgentsProvider.AllKnownAgents.TryGetValue(Id, out agent))
            {
                var repository = agent.Repository;
                if (repository.RepositoryType == RepositoryType.O3EDirect)
                {
                    var o3ERepository = (IO3ERepository)repository;
                    IBitmap bitmap = o3ERepository.GetVolumeSnapshotTransferredBlocks(Id, volumeDriverId, epoch);
                    // The bitmap is saved into memory first so its size can be logged; the seek
                    // back to the start is needed because saving leaves the position at the end
                    // and CopyTo would copy nothing.
                    using (MemoryStream stream = new MemoryStream())
                    {
                        bitmap.Save(stream);
                        _logger.Debug("Going to send '{0}' bytes of transferred blocks of agent '{1}' volume id '{2}' epoch '{3}' to master", stream.Length, Id, volumeDriverId, epoch);
                        stream.Seek(0, SeekOrigin.Begin);
                        stream.CopyTo(blocks);
                        blocks.Flush();
                    }
                }
            }
        }

        /// <summary>
        /// Like the other session calls below, this verifies the pairing, then FindChildJob throws
        /// if the job is gone or has no child with this id; a child that is not a transfer job
        /// makes the call a silent no-op.
        /// </summary>
        public void O3EDirectNegotiateData(Guid jobId, Guid sessionId, Stream requestFromMaster, Stream responseFromSlave)
        {
            VerifyReplicationAbility();
            var job = FindChildJob(jobId) as IRemoteReplicationTransferJob;
            if (job != null)
                job.O3EDirectNegotiateData(sessionId, requestFromMaster, responseFromSlave);
        }

        /// <summary>
        /// Forwards the per-session bitmap stream to the transfer child job after the usual pairing
        /// and job checks.
        /// </summary>
        public void SetSnapshotIndividualBitmap(Guid jobId, Guid sessionId, Stream bitmap)
        {
            VerifyReplicationAbility();
            var job = FindChildJob(jobId) as IRemoteReplicationTransferJob;
            if (job != null)
                job.SetSnapshotIndividualBitmap(sessionId, bitmap);
        }

        /// <summary>
        /// Forwards the session's snapshot file scid value to the transfer child job.
        /// </summary>
        public void SetSnapshotFileScid(Guid jobId, Guid sessionId, UInt64 scid)
        {
            VerifyReplicationAbility();
            var job = FindChildJob(jobId) as IRemoteReplicationTransferJob;
            if (job != null)
                job.SetSnapshotFileScid(sessionId, scid);
        }

        /// <summary>
        /// Returns null when the child job exists but is not a transfer job.
        /// </summary>
        public O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo(Guid jobId, Guid sessionId)
        {
            VerifyReplicationAbility();
            var job = FindChildJob(jobId) as IRemoteReplicationTransferJob;
            if (job != null)
                return job.GetRemoteSnapshotFileInfo(sessionId);

            return null;
        }

        /// <summary>
        /// Returns null when the child job exists but is not a transfer job.
        /// </summary>
        public O3ERemoteConnectionDescription GetRepositoryConnectionDescription(Guid jobId, Guid sessionId)
        {
            VerifyReplicationAbility();
            var job = FindChildJob(jobId) as IRemoteReplicationTransferJob;
            if (job != null)
                return job.GetRepositoryConnectionDescription(sessionId);
            return null;
        }

        /// <summary>
        /// Recovery points are sorted newest first and then paged; for example skipCount 10 and
        /// maxCount 5 return the 11th to 15th newest points, and a skip past the end gives an empty
        /// collection.
        /// </summary>
        public RecoveryPointSummaryInfoCollection SelectRangeRecoveryPoints(int skipCount, int maxCount)
        {
            var result = new RecoveryPointSummaryInfoCollection();
            result.AddRange(RecoveryPointsProvider.QueryRecoveryPoints(Id, false)
                .Values
                .Select(x => x.GetSummaryInfo())
                .OrderByDescending(x => x.DateTimestamp)
                .Skip(skipCount)
                .Take(maxCount));

            return result;
        }

        /// <summary>
        /// Counts the same set of recovery points that SelectRangeRecoveryPoints pages through.
        /// </summary>
        public int RecoveryPointsCount()
        {
            return RecoveryPointsProvider.QueryRecoveryPoints(Id, false).Count();
        }

        /// <summary>
        /// Requires both the master core to allow replication and this agent to be Connected; other
        /// pairing states such as FailoverInProgress make it false.
        /// </summary>
        public bool IsReplicationAvailable()
        {
            return _masterCore.IsReplicationAvailable() && PairingState == ReplicationPairingState.Connected;
        }

        /// <summary>
        /// Builds a fresh snapshot each call; free space, cluster fields, failover ability and
        /// agent type stay at their defaults when the agent is not known to AgentsProvider.
        /// </summary>
        public RemoteCoreAgentInfo GetInfo()
        {
            var result = new RemoteCoreAgentInfo
            {
                AgentInfo = AgentInfoAndStatus.AgentInfo,
                PairingState = AgentInfoAndStatus.PairingState,
                JobInfo = _jobInfo,
                LastReplicatedRecoveryPointTimestamp = GetLastReplicatedRecoveryPointTimestamp(),
                RemoteCoreId = _masterCore.Id,
                PauseReplication = AgentInfoAndStatus.PauseReplication,
                RemotePauseReplication = AgentInfoAndStatus.RemotePauseReplication,
                IsReplicationAvailable = IsReplicationAvailable(),
                RequestForceReplication = AgentInfoAndStatus.RequestForceReplication,
                RequestForceFixOrphansReplication = AgentInfoAndStatus.RequestForceFixOrphansReplication,
                ReplicationMode = AgentInfoAndStatus.ReplicationMode,
                SupportRollup = AgentInfoAndStatus.SupportRollup,
    	        MachineFlags = AgentInfoAndStatus.MachineFlags
            };

            IAgent agent;
            if (AgentsProvider.AllKnownAgents.TryGetValue(Id, out agent))
            {
                if (agent.Repository != null)
                {
                    // Free space is read only when a repository is attached; otherwise FreeSpace
                    // keeps its default.
                    var repoInfo = agent.Repository.GetInfo();
                    result.FreeSpace = repoInfo.Free;
                }

                result.IsCluster = agent.IsCluster;
                result.ParentClusterAgentId = agent.ParentClusterId;
                result.ParentAgentId = agent.ParentAgentId;
                result.CanBeFailover = CheckIfAgentCanBeFailover(agent);
                result.AgentType = agent.AgentType;
            }
        
            return result;
        }

        /// <summary>
        /// Cluster agents cannot fail over; a standalone agent with no parent cluster can; a
        /// cluster node can only when its cached Exchange metadata reports a cluster of type
        /// ActiveFailoverCluster or LogReplay.
        /// </summary>
        private static bool CheckIfAgentCanBeFailover(IAgent agent)
        {
            if (!agent.IsCluster)
            {
                if (agent.ParentClusterId == Guid.Empty)
                {
                    return true;
                }

                // Cached metadata is used as is; a node with no metadata or no Exchange cluster
                // information falls through to false.
                var metadata = agent.GetCachedMetadata(false);
                if (metadata != null && metadata.ExchangeMetadata != null && metadata.ExchangeMetadata.HasCluster)
                {
                    var type = metadata.ExchangeMetadata.ExchangeServer.ClusterType;
                    if (agent.ParentClusterId != Guid.Empty && (type == ExchangeClusterType.ActiveFailoverCluster || type == ExchangeClusterType.LogReplay))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Lighter variant of GetInfo that carries only identity, pairing and pause information and
        /// skips the repository and recovery point queries.
        /// </summary>
        public RemoteCoreAgentInfoSummary GetInfoSummary()
        {
            var result = new RemoteCoreAgentInfoSummary
            {
                Id = Id,
                PairingState = AgentInfoAndStatus.PairingState,
                PauseReplication = AgentInfoAndStatus.PauseReplication,
                RemotePauseReplication = AgentInfoAndStatus.RemotePauseReplication,
                IsReplicationAvailable = IsReplicationAvailable()
            };

            return result;
        }
        
        /// <summary>
        /// Applies the master's view of this agent from the pairing status, then reports the local
        /// state back; when the master no longer lists the agent, its removal is started in the
        /// background.
        /// </summary>
        public RemoteCoreAgentInfo SyncInfo(MasterCorePairingStatus pairingInfo)
        {
            if (pairingInfo != null)
            {
                // SingleOrDefault throws if the status lists this agent id more than once, and
                // yields null when it is absent.
                RemoteCoreAgentInfoStatus replicaInfo = pairingInfo.Status.Agents.SingleOrDefault(x => x.AgentInfo.Id == Id);

                if (replicaInfo != null)
                {
                    // Collects changes so ConfigurationChanged fires at most once for the three
                    // fields compared below.
                    bool modified = false;


                    if (AgentInfoAndStatus.SupportRollup != replicaInfo.SupportRollup)
                    {
                        AgentInfoAndStatus.SupportRollup = replicaInfo.SupportRollup;
                        modified = true;
                    }
                    
                    // Re-evaluated on each sync so that a change of SupportRollup or a master
                    // upgrade can switch the agent to O3EDirect or disable replication.
                    InitializeReplicationMode();

                    // The master's own pause flag is stored as RemotePauseReplication, and a
                    // paused or resumed event is generated on every change of it.
                    if (AgentInfoAndStatus.RemotePauseReplication != replicaInfo.PauseReplication)
                    {
                        AgentInfoAndStatus.RemotePauseReplication = replicaInfo.PauseReplication;
                        modified = true;

                        if (AgentInfoAndStatus.RemotePauseReplication)
                        {
                            EventGenerator.GenerateEvent<ReplicationPausedOnAgentEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(Id, CoreId));
                        }
                        else
                        {
                            EventGenerator.GenerateEvent<ReplicationResumedOnAgentEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(Id, CoreId));
                        }
                    }

                    if (AgentInfoAndStatus.MachineFlags != replicaInfo.MachineFlags)
                    {
                        AgentInfoAndStatus.MachineFlags = replicaInfo.MachineFlags;
                        modified = true;
                    }

                    if (modified)
                    {
                        OnConfigurationChanged();
                    }
                }
                else
                {
                    // Skipped once the pairing state is RemoteAgentRemoved, which Delete sets when
                    // it finishes, so later syncs do not schedule removal again.
                    if (PairingState != ReplicationPairingState.RemoteAgentRemoved)
                    {
                        // Runs as a task because Delete blocks while waiting for replication jobs
                        // to cancel; exceptions from the task are ignored.
                        Task.Factory.StartNew(() =>
                        {
                            Delete(false);
                            EventGenerator.GenerateEvent<DeleteAgentFromRemoteMasterCoreEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(Id));
                        }).IgnoreExceptions();
                    }
                }
            }

            // The result is taken before the force request is cleared, so the returned info still
            // carries RequestForceReplication true once and the local flags are reset after that.
            RemoteCoreAgentInfo result = GetInfo();
            if (pairingInfo != null)
            {
                if (AgentInfoAndStatus.RequestForceReplication)
                {
                    AgentInfoAndStatus.RequestForceReplication = false;
                    AgentInfoAndStatus.RequestForceFixOrphansReplication = false;
                    OnConfigurationChanged();
                }
            }

            return result;
        }
        
        /// <summary>
        /// Refused with a failure event when replication is paused on either side; otherwise the
        /// request is stored and handed to the master on the next SyncInfo.
        /// </summary>
        public void RequestForceReplication(bool forceFixOrphans)
        {
            if (AgentInfoAndStatus.PauseReplication || AgentInfoAndStatus.RemotePauseReplication)
            {
                var eventInfo = new AgentReplicationEventDetailsInfo(DisplayName)
                {
                    RemoteMasterCoreName = RemoteMasterCore.DisplayName
                };
                
                EventGenerator.GenerateEvent<ForceAgentReplicationFromRemoteSourceCoreFailedEvent, AgentReplicationEventDetailsInfo>(eventInfo);
            }
            else
            {
                AgentInfoAndStatus.RequestForceReplication = true;
                AgentInfoAndStatus.RequestForceFixOrphansReplication = forceFixOrphans;
                OnConfigurationChanged();
            }
        }

        /// <summary>
        /// Does nothing if already paused locally; when asked, this agent's replication jobs from
        /// this master are cancelled before the pause flag is set.
        /// </summary>
        public void PauseReplication(bool cancelRunningJobs)
        {
            if (!AgentInfoAndStatus.PauseReplication)
            {
                if (cancelRunningJobs)
                {
                    CancelReplicationJobs();
                }

                SetPauseReplication(true);

                EventGenerator.GenerateEvent<ReplicationPausedOnAgentEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(Id));
            }
        }

        /// <summary>
        /// Does nothing if not paused; a pause forced by DisableReplication cannot be lifted here
        /// and throws until EnableReplication clears DisabledUntilRemoteCoreUpgrade.
        /// </summary>
        public void ResumeReplication()
        {
            if (AgentInfoAndStatus.PauseReplication && !AgentInfoAndStatus.DisabledUntilRemoteCoreUpgrade)
            {
                SetPauseReplication(false);

                EventGenerator.GenerateEvent<ReplicationResumedOnAgentEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(Id));
            }
            else if (AgentInfoAndStatus.PauseReplication && AgentInfoAndStatus.DisabledUntilRemoteCoreUpgrade)
            {
                throw new InvalidOperationException(ReplicationLocalization.UnableToResumeReplication);
            }
        }

        public void Delete(bool deleteRecoveryPoints)
        {
            //Wait some time to let stuff stop gracefully
            AgentJobsCanceler.CancelAllReplicationJobsForAgentWithId(Id).Wait(AgentJobsCanceler.DefaultCancelingWaitTimeout);

            // The agent's data is removed only after the cancellation wait, and the pairing state
            // changes to RemoteAgentRemoved only after that.
            DeleteReplicatedAgent(deleteRecoveryPoints);

            UpdatePairingState(ReplicationPairingState.RemoteAgentRemoved);
        }
        #endregion

        /// <summary>
        /// is invoked on slave
        /// </summary>
        public Guid StartNewVolumeImageReplicationSession(StartVolumeImageReplicationSessionRequest request)
        {
            // An empty job id selects the path without child jobs; a job id whose child is not a
            // transfer job also falls through to the replicator, which then opens the session in
            // O3EOriginal mode.
            VerifyReplicationAbility();
            var job = request.JobId != Guid.Empty ? FindChildJob(request.JobId) as IRemoteReplicationTransferJob : null;
            if (job != null)
                return job.StartNewVolumeImageReplicationSession(request);

            return _remoteVolumeImagesReplicator.CreateNew(request, ReplicationMode.O3EOriginal).Id;
        }

        /// <summary>
        /// The free space check runs before the pairing checks, so a full repository is reported
        /// even when pairing would also fail.
        /// </summary>
        public Guid StartNewO3EDirectVolumeImageReplicationSession(StartO3EDirectVolumeImageReplicationSessionRequest request)
        {
            VerifyRepositoryFreeSpace(request.ImageSize);
            VerifyReplicationAbility();
            var job = request.JobId != Guid.Empty ? FindChildJob(request.JobId) as IRemoteReplicationTransferJob : null;
            if (job != null)
                return job.StartNewO3EDirectVolumeImageReplicationSession(request);
            return _remoteVolumeImagesReplicator.CreateNewO3EDirect(request, ReplicationMode.O3EOriginal).Id;
        }

        /// <summary>
        /// Forwards the record negotiation streams to the transfer child job after pairing and job
        /// checks.
        /// </summary>
        public void NegotiateMissingRecords(Guid jobId, Guid sessionId, Stream recordsOnMaster, Stream missingRecordsOnSlave)
        {
            VerifyReplicationAbility();
            var job = FindChildJob(jobId) as IRemoteReplicationTransferJob;
            if (job != null)
                job.NegotiateMissingRecords(sessionId, recordsOnMaster, missingRecordsOnSlave);
        }

        /// <summary>
        /// Forwards the stream of missing records to the transfer child job.
        /// </summary>
        public void TransferMissingRecords(Guid jobId, Guid sessionId, Stream missingRawRecords)
        {
            VerifyReplicationAbility();
            var job = FindChildJob(jobId) as IRemoteReplicationTransferJob;
            if (job != null)
                job.TransferMissingRecords(sessionId, missingRawRecords);
        }

        /// <summary>
        /// Forwards the end of the session, committed or not, to the transfer child job.
        /// </summary>
        public void EndVolumeImageReplicationSession(Guid jobId, Guid sessionId, bool commit)
        {
            VerifyReplicationAbility();
            var job = FindChildJob(jobId) as IRemoteReplicationTransferJob;
            if (job != null)
                job.EndVolumeImageReplicationSession(sessionId, commit);
        }

        /// <summary>
        /// Starts ending the session on the transfer child job after pairing and job checks.
        /// </summary>
        public void StartEndingVolumeImageReplicationSession(Guid jobId, Guid sessionId, bool commit)
        {
            VerifyReplicationAbility();
            var job = FindChildJob(jobId) as IRemoteReplicationTransferJob;
            if (job != null)
                job.StartEndingVolumeImageReplicationSession(sessionId, commit);
        }

        /// <summary>
        /// When the child job is not a transfer job, a warning is logged and true is returned.
        /// </summary>
        public bool PokeVolumeImageCommittingProcess(Guid jobId, Guid sessionId)
        {
            VerifyReplicationAbility();
            var job = FindChildJob(jobId) as IRemoteReplicationTransferJob;
            if (job != null)
            {
                return job.PokeVolumeImageCommittingProcess(sessionId);
            }

            _logger.Warn("Transfer job '{0}' for session '{1}' has not been found", jobId, sessionId);
            return true;
        }

        /// <summary>
        /// Session-object overloads: a non-empty job id is only validated, so an expired job still
        /// throws, while the work itself goes to the shared replicator.
        /// </summary>
        public void NegotiateMissingRecords(IVolumeImageReplicationSession session, Stream recordsOnMaster, Stream missingRecordsOnSlave)
        {
            VerifyReplicationAbility();
            FindChildJobBackwardCompatible(session.Request.JobId);
            _remoteVolumeImagesReplicator.NegotiateMissingRecords(session, recordsOnMaster, missingRecordsOnSlave);
        }

        /// <summary>
        /// Same validation as above, then the missing records go straight to the replicator.
        /// </summary>
        public void TransferMissingRecords(IVolumeImageReplicationSession session, Stream missingRawRecords)
        {
            VerifyReplicationAbility();
            FindChildJobBackwardCompatible(session.Request.JobId);
            _remoteVolumeImagesReplicator.TransferMissingRecords(session, missingRawRecords);
        }

        /// <summary>
        /// Same validation as above, then the replicator ends the session.
        /// </summary>
        public void EndVolumeImageReplicationSession(IVolumeImageReplicationSessionBase session, bool commit)
        {
            VerifyReplicationAbility();
            FindChildJobBackwardCompatible(session.Request.JobId);
            _remoteVolumeImagesReplicator.EndVolumeImageReplicationSession(session, commit);
        }

        /// <summary>
        /// Throws RepositoryUnavailableException when the agent has no repository or it is not
        /// Mounted.
        /// </summary>
        private void VerifyRepositoryIsMounted()
        {
            IAgent agent = AgentsProvider.AllKnownAgents[Id];

            if (agent.Repository == null || agent.Repository.Status != RepositoryStatus.Mounted)
            {
                _logger.Error(ReplicationLocalization.RepositoryIsNotMounted);
                throw new RepositoryUnavailableException(ReplicationLocalization.RepositoryIsNotMounted);
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure throws: master connected, agent not
        /// failing over, agent connected, not paused locally, repository mounted, then the
        /// master-level checks of the replication service. RemotePauseReplication is not checked
        /// here.
        /// </summary>
        public void VerifyReplicationAbility()
        {
            if (_masterCore.State != ReplicationPairingState.Connected)
            {
                string errorMessage = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.ReplicationOfRemoteMasterCoreFailedWithPairingState, _masterCore.Id, _masterCore.State);
                _logger.Error(ReplicationLocalization.ReplicationOfRemoteMasterCoreFailedWithPairingState, _masterCore.Id, _masterCore.State);
                throw new InvalidPairingStateException(errorMessage);
            }

            // Tested before the general Connected check so a failover in progress gets its own
            // message instead of the generic pairing-state one.
            if (PairingState == ReplicationPairingState.FailoverInProgress)
            {
                string errorMessage = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.ReplicationOfRemoteProtectedMachineFailedDueFailoverPairingState, AgentInfoAndStatus.AgentInfo.DisplayName, WhiteLabelingService.WhiteLabelingInfo.AgentProductName);
                _logger.Error(ReplicationLocalization.ReplicationOfRemoteProtectedMachineFailedDueFailoverPairingState, AgentInfoAndStatus.AgentInfo.DisplayName, WhiteLabelingService.WhiteLabelingInfo.AgentProductName);
                throw new InvalidPairingStateException(errorMessage);
            }

            if (PairingState != ReplicationPairingState.Connected)
            {
                string errorMessage = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.ReplicationOfRemoteProtectedMachineFailedWithPairingState, Id, PairingState);
                _logger.Error(ReplicationLocalization.ReplicationOfRemoteProtectedMachineFailedWithPairingState, Id, PairingState);
                throw new InvalidPairingStateException(errorMessage);
            }

            if (AgentInfoAndStatus.PauseReplication)
            {
                string errorMessage = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.ReplicationForRemoteAgentIsPausedAndFailed, Id);
                _logger.Error(ReplicationLocalization.ReplicationForRemoteAgentIsPausedAndFailed, Id);
                throw new PausedReplicationException(errorMessage);
            }

            VerifyRepositoryIsMounted();

            ReplicationServiceInternal.VerifyMasterCoreReplicationAbility(_masterCore.GetRemoteCoreSummaryInfo());
        }

        /// <summary>
        /// Raises ConfigurationChanged only when the state actually changes.
        /// </summary>
        public void UpdatePairingState(ReplicationPairingState newState)
        {
            if (_agentInfoAndStatus.PairingState != newState)
            {
                _agentInfoAndStatus.PairingState = newState;
                OnConfigurationChanged();
            }
        }

        /// <summary>
        /// A start while a rollup is already running is ignored without error; otherwise a new
        /// executor replaces the previous one.
        /// </summary>
        public void HandleStartRollup(IEnumerable<RollupGranularityCell> granularityCells)
        {
            VerifyReplicationAbility();

            if (IsRunningRollup)
            {
                return;
            }

            _remoteRollupExecutor = RemoteReplicationChildJobsFactory.CreateRemoteRollupExecutor();
            _remoteRollupExecutor.StartRemoteRollup(Id, granularityCells);
        }

        /// <summary>
        /// Job-based variant: the rollup request goes to the child job with this id under _lockJob;
        /// FindChildJob throws if the job or child is missing.
        /// </summary>
        public void HandleStartRollupJob(GranularityCellsCollection granularityCells, Guid jobId)
        {
            VerifyReplicationAbility();
            lock (_lockJob)
            {
                var job = FindChildJob(jobId);
                if(job != null)
                    job.StartJob(new RemoteReplicationRollupJobRequest {GranularityCells = granularityCells});
            }
        }

        /// <summary>
        /// A start while a deletion is already running is ignored; otherwise a new deleter replaces
        /// the previous one.
        /// </summary>
        public void HandleStartVolumeImagesDeletion(IEnumerable<string> volumeImagesToDelete)
        {
            VerifyReplicationAbility();

            if (IsRunningVolumeImagesDeletion)
            {
                return;
            }

            _remoteVolumeImagesDeleter = RemoteReplicationChildJobsFactory.CreateRemoteVolumeImagesDeleter();
            _remoteVolumeImagesDeleter.StartRemoteVolumeImagesDeletion(Id, volumeImagesToDelete);
        }

        /// <summary>
        /// Hands the list of volume image ids to delete to the named child job.
        /// </summary>
        public void HandleStartVolumeImagesDeletionJob(StartRemoteVolumeImagesDeletionRequest request)
        {
            VerifyReplicationAbility();
            lock (_lockJob)
            {
                var job = FindChildJob(request.JobId);
                if (job != null)
                    job.StartJob(new RemoteReplicationDeleteVolumeImagesJobRequest
                    {VolumeImageIdsToDelete = request.VolumeImagesToDelete});
            }
        }

        /// <summary>
        /// Passes this agent to the updater together with the metadata; a start while an update is
        /// running is ignored.
        /// </summary>
        public void HandleStartMetadataUpdate(ICollection<ReplicatedVolumeImageMetadataInfo> replicatedVolumeImageMetadata, RemoteReplicatedAgentInfo agentInfo)
        {
            VerifyReplicationAbility();

            if (IsRunningMetadataUpdate)
            {
                return;
            }

            _remoteMetadataUpdater = RemoteReplicationChildJobsFactory.CreateRemoteMetadataUpdater();
            _remoteMetadataUpdater.StartRemoteMetadataUpdate(this, replicatedVolumeImageMetadata, agentInfo);
        }

        /// <summary>
        /// Hands metadata and agent info to the named child job under _lockJob.
        /// </summary>
        public void HandleStartMetadataUpdateJob(IEnumerable<ReplicatedVolumeImageMetadataInfo> replicatedVolumeImageMetadata, RemoteReplicatedAgentInfo agentInfo, Guid jobId)
        {
            VerifyReplicationAbility();
            lock (_lockJob)
            {
                var job = FindChildJob(jobId);
                if (job != null)
                    job.StartJob(new RemoteReplicationUpdateMetadataJobRequest
                    {AgentInfo = agentInfo, MetadataInfo = replicatedVolumeImageMetadata});
            }
        }

        /// <summary>
        /// Starts the named transfer child job without a request object.
        /// </summary>
        public void HandleStartTransferJob(Guid jobId)
        {
            VerifyReplicationAbility();
            lock (_lockJob)
            {
                var job = FindChildJob(jobId);
                if (job != null)
                    job.StartJob();
            }
        }

        /// <summary>
        /// Reports Completed when no rollup was ever started here, so a caller polling progress
        /// does not wait forever.
        /// </summary>
        public BackgroundJobInfo HandleGetRollupProgress()
        {
            if (_remoteRollupExecutor != null)
            {
                return _remoteRollupExecutor.Status;
            }
            else
            {
                return new BackgroundJobInfo  { Status = JobStatus.Completed, };
            }
        }

        /// <summary>
        /// Reports Completed when no deletion was ever started here.
        /// </summary>
        public BackgroundJobInfo HandleGetVolumeImagesDeletionProgress()
        {
            if (_remoteVolumeImagesDeleter != null)
            {
                return _remoteVolumeImagesDeleter.Status;
            }
            else
            {
                return new BackgroundJobInfo  { Status = JobStatus.Completed, };
            }
        }

        /// <summary>
        /// Reports Completed when no metadata update was ever started here.
        /// </summary>
        public BackgroundJobInfo HandleGetMetadataUpdateProgress()
        {
            if (_remoteMetadataUpdater != null)
            {
                return _remoteMetadataUpdater.Status;
            }
            else
            {
                return new BackgroundJobInfo    { Status = JobStatus.Completed, };
            }
        }

        public void HandleCancelRollup()
        {
            if (_remoteRollupExecutor != null)
            {
                _remoteRollupExecutor.Cancel();
            }
        }

        public void HandleCancelVolumeImagesDeletion()
        {
            if (_remoteVolumeImagesDeleter != null)
            {
                _remoteVolumeImagesDeleter.Cancel();
            }
        }

        public void HandleCancelMetadataUpdate()
        {
            if (_remoteMetadataUpdater != null)
            {
                _remoteMetadataUpdater.Cancel();
            }
        }

        /// <summary>
        /// Cancels only the three executors; background replication jobs are cancelled elsewhere,
        /// for example by CancelReplicationJobs or Delete.
        /// </summary>
        public void CancelReplication()
        {
            HandleCancelRollup();
            HandleCancelVolumeImagesDeletion();
            HandleCancelMetadataUpdate();
        }

        /// <summary>
        /// Throws when free space is less than or equal to the requested size: with 100 bytes free,
        /// a 100-byte image is refused. Nothing is checked when there is no repository or no
        /// repository info.
        /// </summary>
        private void VerifyRepositoryFreeSpace(ulong necessarySpace)
        {
            var agent = AgentsProvider.ReplicatedAgents[Id];

            if (agent.Repository != null)
            {
                var repositoryInfo = agent.Repository.GetInfo();

                if (repositoryInfo != null)
                {
                    if (repositoryInfo.Free <= necessarySpace)
                    {
                        throw new InvalidOperationException(DiagnosticsLocalization.RepositoryIsFull);
                    }
                }
            }
        }

        /// <summary>
        /// Returns all recovery points of this agent in the provider's order, without sorting or
        /// paging.
        /// </summary>
        public RecoveryPointSummaryInfoCollection GetRecoveryPoints()
        {
            var result = new RecoveryPointSummaryInfoCollection();

            var recoveryPoints = RecoveryPointsProvider.QueryRecoveryPoints(Id, false).Values;
            foreach (var recoveryPoint in recoveryPoints)
            {
                result.Add(recoveryPoint.GetSummaryInfo());
            }

            return result;
        }

        /// <summary>
        /// Refuses to answer while the repository is unmounted or is an O3E repository that is not
        /// yet maintained, then flattens every recovery point into one summary per volume image.
        /// </summary>
        public SummaryReplicatedVolumeImageInfoCollection GetBasicReplicatedVolumeImagesInfo()
        {
            VerifyRepositoryIsMounted();

            SummaryReplicatedVolumeImageInfoCollection result = new SummaryReplicatedVolumeImageInfoCollection();
            IAgent agent;
            if (AgentsProvider.AllKnownAgents.TryGetValue(Id, out agent))
            {
                IRepository forWhat = agent.Repository;
                IO3ERepositoryInternal o3ERepoAsI = forWhat as IO3ERepositoryInternal;
                if (o3ERepoAsI != null && !o3ERepoAsI.Maintained)
                {
                    string message = string.Format(CultureInfo.InvariantCulture,
                        "Replicated agent '{0}' is located in R3 repository '{1}' that is not maintained yet", DisplayName,
                        forWhat.Name);
                    RepositoryUnavailableException ex = new RepositoryUnavailableException(message);
                    _logger.Trace("Replicated agent '{0}' is located in R3 repository '{1}' that is not maintained yet",
                        DisplayName, forWhat.Name);
                    throw ex;
                }
            }

            

            // The array fixes the set of volume images before the summaries, with their metadata
            // and volume image hashes, are computed.
            var allReplicatedVolumeImages = RecoveryPointsProvider.QueryRecoveryPoints(Id, false).Values
                    .SelectMany(x => x.VolumeImages).ToArray();

            foreach (var replicatedVolumeImageInfo in allReplicatedVolumeImages)
            {
                result.Add(new SummaryReplicatedVolumeImageInfo
                {
                    Id = replicatedVolumeImageInfo.Id,
                    HeaderHash = replicatedVolumeImageInfo.ComputeReplicatedMetadataHash(),
                    RollupGranularityCell = replicatedVolumeImageInfo.RollupGranularityCell,
                    UtcCreatedTimestamp = replicatedVolumeImageInfo.UtcCreatedTimestamp,
                    VolumeImageHash = replicatedVolumeImageInfo.GetVolumeImageHash(),
                    IsOrphaned = replicatedVolumeImageInfo.IsOrphaned,
                    DriverVolumeId = replicatedVolumeImageInfo.DriverVolumeId,
                    EpochNumber = replicatedVolumeImageInfo.EpochNumber,
                    PreviousEpochNumber = replicatedVolumeImageInfo.PreviousEpochNumber,
                });
            }

            return result;
        }

        /// <summary>
        /// Same as GetBasicReplicatedVolumeImagesInfo but keeps only orphaned volume images and
        /// does not check whether the repository is maintained.
        /// </summary>
        public SummaryReplicatedVolumeImageInfoCollection GetOrphanedReplicatedVolumeImagesInfo()
        {
            VerifyRepositoryIsMounted();

            SummaryReplicatedVolumeImageInfoCollection result = new SummaryReplicatedVolumeImageInfoCollection();

            var allReplicatedVolumeImages = RecoveryPointsProvider.QueryRecoveryPoints(Id, false).Values
                .SelectMany(x => x.VolumeImages).Where(x => x.IsOrphaned).ToArray();

            foreach (var replicatedVolumeImageInfo in allReplicatedVolumeImages)
            {
                result.Add(new SummaryReplicatedVolumeImageInfo
                {
                    Id = replicatedVolumeImageInfo.Id,
                    HeaderHash = replicatedVolumeImageInfo.ComputeReplicatedMetadataHash(),
                    RollupGranularityCell = replicatedVolumeImageInfo.RollupGranularityCell,
                    UtcCreatedTimestamp = replicatedVolumeImageInfo.UtcCreatedTimestamp,
                    VolumeImageHash = replicatedVolumeImageInfo.GetVolumeImageHash(),
                    IsOrphaned = replicatedVolumeImageInfo.IsOrphaned,
                    DriverVolumeId = replicatedVolumeImageInfo.DriverVolumeId,
                    EpochNumber = replicatedVolumeImageInfo.EpochNumber,
                    PreviousEpochNumber = replicatedVolumeImageInfo.PreviousEpochNumber,
                });
            }

            return result;
        }

        /// <summary>
        /// Looks the recovery point up by id string and returns its full info.
        /// </summary>
        public RecoveryPointInfo GetRecoveryPointDetails(string recoveryPointId)
        {
            return RecoveryPointsProvider.GetRecoveryPoint(recoveryPointId, false).GetInfo();
        }

        public void UpdateJobInfo(BackgroundJobInfo jobInfo)
        {
            _jobInfo = jobInfo;
        }

        /// <summary>
        /// Assumes the replicated agent entry for Id is an ISlaveCoreAgent; the cast throws
        /// otherwise.
        /// </summary>
        public void UpdateAgentInfo(RemoteReplicatedAgentInfo agentInfo)
        {
            ((ISlaveCoreAgent) AgentsProvider.ReplicatedAgents[Id]).UpdateAgentInfo(agentInfo);
        }

        /// <summary>
        /// Acts only when the agent was replicated from this master core; a failover agent is
        /// converted back to a protected one instead of being deleted.
        /// </summary>
        private void DeleteReplicatedAgent(bool deleteRecoveryPoints)
        {
            IReplicatedAgent agent;
            if (AgentsProvider.ReplicatedAgents.TryGetValue(Id, out agent))
            {
                if (agent.ReplicatedFromCoreId == CoreId)
                {
                    var failoverAgent = agent as IFailoverAgent;
                    if (failoverAgent != null)
                    {
                        AgentsServiceImplementation.ConvertFailoverToProtected(failoverAgent);
                    }
                    else
                    {
                        agent.Delete(deleteRecoveryPoints, false);
                    }
                }
            }
        }

        /// <summary>
        /// Returns DateTime.MaxValue while the repository is not maintained; otherwise the newest
        /// creation time, where the appended MinValue keeps Max from throwing, so an agent without
        /// recovery points yields DateTime.MinValue.
        /// </summary>
        private DateTime GetLastReplicatedRecoveryPointTimestamp()
        {
            if (!RepositoriesMaintenanceManager.IsAgentRepositoryMaintained(Id))
            {
                return DateTime.MaxValue;
            }

            return RecoveryPointsProvider.QueryRecoveryPoints(Id, false).Values.Select(x => x.UtcCreateTimestamp).Concat(new[]{DateTime.MinValue}).Max();
        }

        /// <summary>
        /// Throws ExpiredReplicationException when the tracked job is no longer active and
        /// ArgumentException when it has no child with this id.
        /// </summary>
        private IChildBackgroundJob FindChildJob(Guid jobId)
        {
            var job = GetActiveRemoteReplicationJob();
            if (job == null)
            {
                throw new ExpiredReplicationException(ReplicationLocalization.ReplicationJobExpired);
            }
            var currentJob = job.ChildJobs.FirstOrDefault(x => x.Id == jobId);
            if (currentJob == null)
            {
                throw new ArgumentException(ReplicationLocalization.ReplicationChildJobNotFound);
            }
            return currentJob;
        }

        /// <summary>
        /// An empty id comes from callers without job ids and skips the check; any other id must
        /// still resolve to a live child job.
        /// </summary>
        private void FindChildJobBackwardCompatible(Guid jobId)
        {
            if (jobId != Guid.Empty)
                FindChildJob(jobId);
        }

        /// <summary>
        /// Writes the local pause flag and announces it; events for pause and resume are generated
        /// by the public callers.
        /// </summary>
        private void SetPauseReplication(bool pauseReplication)
        {
            AgentInfoAndStatus.PauseReplication = pauseReplication;

            OnConfigurationChanged();
        }

        /// <summary>
        /// Only jobs for this agent from this master core are cancelled; the array snapshot avoids
        /// cancelling while enumerating the provider's live list.
        /// </summary>
        private void CancelReplicationJobs()
        {
            BackgroundJobsProvider.GetActiveJobs<IRemoteReplicationJob>().Where(replicationJob => replicationJob.AgentId == Id && replicationJob.MasterCoreId == CoreId).ToArray()
                .ForEach(job => job.Cancel());
        }

        /// <summary>
        /// Raised on the calling thread; with no subscribers nothing happens.
        /// </summary>
        protected void OnConfigurationChanged()
        {
            if (ConfigurationChanged != null)
            {
                ConfigurationChanged();
            }
        }

        /// <summary>
        /// Only successful jobs of the integrity-check type lead to a new mode evaluation; every
        /// other completion is ignored.
        /// </summary>
        private void JobFinishedEventHandler(object sender, BackgroundJobEventArgs args)
        {
            if (args.Info.Status == JobStatus.Succesful)
            {
                var test = sender as ICheckRepositoryIntegrityJob;

                if (test == null)
                {
                    return;
                }

                //only one job type (ICheckRepositoryIntegrityJob) are allowed to pass here
                InitializeReplicationMode();
            }
        }

        /// <summary>
        /// Acts only while the mode is O3EOriginal, so once switched to O3EDirect the agent stays
        /// there. Example: a master reporting 5.x, or no summary at all, which counts as version
        /// 0.0, disables replication; 6.0.0 with SupportRollup switches to O3EDirect.
        /// </summary>
        private void InitializeReplicationMode()
        {
            IAgent agent;
            if (AgentsProvider.AllKnownAgents.TryGetValue(Id, out agent))
            {
                if (AgentInfoAndStatus.ReplicationMode == ReplicationMode.O3EOriginal)
                {
                    {
                        var summary = _masterCore.GetRemoteCoreSummaryInfo();
                        var version = summary != null ? summary.Version : new Version();
                        if (version >= _disparateReplicationModeMinSupportedVerison &&
                            AgentInfoAndStatus.SupportRollup)
                        {
                            _logger.Debug("Replication mode was changed on target from '{0}' to '{1}'",
                                AgentInfoAndStatus.ReplicationMode, ReplicationMode.O3EDirect);

                            AgentInfoAndStatus.ReplicationMode = ReplicationMode.O3EDirect;

                            // Enabling comes first because ResumeReplication throws while
                            // DisabledUntilRemoteCoreUpgrade is still set.
                            EnableReplication();

                            if (AgentInfoAndStatus.ResumeReplicationAfterUpgrade)
                            {
                                ResumeReplication();
                            }
                        }
                        else
                        {
                            DisableReplication();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the upgrade block and announces it only if it was set.
        /// </summary>
        private void EnableReplication()
        {
            if (AgentInfoAndStatus.DisabledUntilRemoteCoreUpgrade)
            {
                AgentInfoAndStatus.DisabledUntilRemoteCoreUpgrade = false;

                OnConfigurationChanged();
            }
        }

        /// <summary>
        /// Runs its body once per disable: it records whether replication was running so a later
        /// upgrade can resume it, then forces the pause. Skipping repeat calls keeps that recorded
        /// value from being overwritten by the forced pause.
        /// </summary>
        private void DisableReplication()
        {
            if (!AgentInfoAndStatus.DisabledUntilRemoteCoreUpgrade)
            {
                AgentInfoAndStatus.ResumeReplicationAfterUpgrade = !AgentInfoAndStatus.PauseReplication;
                AgentInfoAndStatus.PauseReplication = true;
                AgentInfoAndStatus.DisabledUntilRemoteCoreUpgrade = true;

                OnConfigurationChanged();
            }
        }
    }
}
