/*
 * Represents, on the source core, one agent that is replicated to one particular remote target
 * core. It combines an in-memory status object received from that core with the agent's persisted
 * replication settings. Remote operations (rollup, deletion, metadata update, transfer sessions,
 * recovery point queries) build a request, stamp it with this agent's id and forward it through
 * the replication client taken from the remote core. Local operations read the agent's replication
 * settings, find the single entry for this core, change it and write the whole settings object
 * back. Availability checks run cheap local flags before an optional live call to the target, and
 * a failed forced replication raises an event and a ReplicationException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Http;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Utilities;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Configuration;
using Replay.Core.Contracts.Events.EventDefinitions.Replication.Transfer;
using Replay.Core.Contracts.LogTruncation;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Backup.Jobs;
using Replay.Core.Implementation.Replication.Jobs;
using Replay.Logging;
using Replay.Localization.Base.Contracts;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.ServiceHost.Contracts.Certificates;

namespace Replay.Core.Implementation.Replication
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It is ok.")]
    public sealed class RemoteReplicatedSlaveAgent : IRemoteReplicatedSlaveAgent
    {
        /// <summary>
        /// Status object for this agent as last reported for the target core; the constructor
        /// stores the caller's instance, and UpdatePairingStateAndInfo and the DisplayName setter
        /// change it in place.
        /// </summary>
        private readonly RemoteCoreAgentInfoStatus _agentInfoAndStatus;
        /// <summary>
        /// The target core this agent replicates to; its Id selects the matching entry in the
        /// agent's replication settings, and it supplies the replication client for every remote
        /// call.
        /// </summary>
        private readonly IRemoteSlaveCore _slaveCore;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Only the target core and status object are set here; the ExternalDependency properties
        /// below are assigned outside the constructor and must be set before any member that reads
        /// them is used.
        /// </summary>
        public RemoteReplicatedSlaveAgent(IRemoteSlaveCore slaveCore, RemoteCoreAgentInfoStatus agentInfoAndStatus)
        {
            _slaveCore = slaveCore;
            _agentInfoAndStatus = agentInfoAndStatus;
        }

        [ExternalDependency]
        public IBackgroundJobsProvider BackgroundJobsProvider { get; set; }

        [ExternalDependency]
        public IReplicationService ReplicationService { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IEventGenerator EventGenerator { get; set; }

        [ExternalDependency]
        public IWhiteLabelingService WhiteLabelingService { get; set; }

        [ExternalDependency]
        public ICertificateService CertificateService { get; set; }

        [ExternalDependency]
        public IEncryptionKeyService EncryptionKeyService { get; set; }


        #region IAgent functionality
        /// <summary>
        /// The id of the target core, not of the local core; FindAgentRemoteSlaveCoreSetting,
        /// GetJobInfoForAgent and CancelReplicationJobs match on it.
        /// </summary>
        public Guid CoreId { get { return _slaveCore.Id; } }

        public Guid Id { get { return _agentInfoAndStatus.AgentInfo.Id; } }

        public string DisplayName
        {
            // Reads and writes go straight to the shared status object, so a rename is seen by
            // anything holding the same instance.
            get { return _agentInfoAndStatus.AgentInfo.DisplayName; }
            set { _agentInfoAndStatus.AgentInfo.DisplayName = value; }
        }

        public IRemoteSlaveCore RemoteSlaveCore => _slaveCore;

        public ReplicationPairingState PairingState => _agentInfoAndStatus.PairingState;

        /// <summary>
        /// Pause flag from the shared status object, which UpdatePairingStateAndInfo copies from
        /// the incoming agent status; it is separate from IsReplicationPaused.
        /// </summary>
        public bool IsRemoteReplicatedAgentPaused => _agentInfoAndStatus.PauseReplication;

        public RemoteCoreAgentInfoStatus AgentInfoAndStatus => _agentInfoAndStatus;

        /// <summary>
        /// Pause flag from the agent's persisted settings entry for this target core; it throws
        /// ArgumentException when no entry for CoreId exists, and it fails when the agent id is not
        /// a known agent.
        /// </summary>
        public bool IsReplicationPaused => FindAgentRemoteSlaveCoreSettingWithVerify(AgentsProvider.AllKnownAgents[Id].Configuration.ReplicationSettings.Get()).PauseReplication;

        /// <summary>
        /// True while any active backup job both involves this agent and is a seed-drive copy;
        /// VerifyReplicationAvailability skips its forced-replication checks in that case.
        /// </summary>
        private bool IsCopyToSeedDrive => BackgroundJobsProvider.GetActiveJobs<IBackupJob>().Any(job => job.Request.InvolvesAgentId(Id) && job.Request.IsSeedDrive);

        public IEnumerable<SummaryReplicatedVolumeImageInfo> GetBasicReplicatedVolumeImagesInfo53X()
        {
            return GetCoreReplicationClient().GetBasicReplicatedVolumeImagesInfo53X(Id);
        }

        public IEnumerable<SummaryReplicatedVolumeImageInfo> GetBasicReplicatedVolumeImagesInfo54X()
        {
            return GetCoreReplicationClient().GetBasicReplicatedVolumeImagesInfo54X(Id);
        }

        public IEnumerable<SummaryReplicatedVolumeImageInfo> GetOrphanedReplicatedVolumeImagesInfo54X()
        {
            return GetCoreReplicationClient().GetOrphanedReplicatedVolumeImagesInfo54X(Id);
        }

        public void StartRollup(IEnumerable<RollupGranularityCell> granularityCells, Guid jobId)
        {
            // GranularityCells is filled after construction, so the request type must create that
            // collection itself for AddRange to work.
            var request = new StartRemoteRollupRequest() { JobId = jobId };
            request.GranularityCells.AddRange(granularityCells);

            GetCoreReplicationClient().StartRollup(Id, request);

            _logger.Debug("The replication rollup job '{0}' for the remote replicated agent '{1}' ({2}) has been started. ", jobId, DisplayName, Id);
        }

        public void StartVolumeImagesDeletionOld(IEnumerable<string> volumeImagesToDelete, Guid jobId)
        {
            // The same request shape is built here and in StartVolumeImagesDeletion; only the
            // client endpoint they call differs.
            var request = new StartRemoteVolumeImagesDeletionRequest() { VolumeImagesToDelete = new VolumeImagesToDeleteCollection(), JobId = jobId };
            foreach (var volumeImage in volumeImagesToDelete)
                request.VolumeImagesToDelete.Add(volumeImage);

            GetCoreReplicationClient().StartVolumeImagesDeletionOld(Id, request);

            _logger.Debug("The replication delete volume images job '{0}' for the remote replicated agent '{1}' ({2}) has been started. ", jobId, DisplayName, Id);
        }

        public void StartVolumeImagesDeletion(IEnumerable<string> volumeImagesToDelete, Guid jobId)
        {
            var request = new StartRemoteVolumeImagesDeletionRequest() { VolumeImagesToDelete = new VolumeImagesToDeleteCollection(), JobId = jobId };
            foreach (var volumeImage in volumeImagesToDelete)
                request.VolumeImagesToDelete.Add(volumeImage);

            GetCoreReplicationClient().StartVolumeImagesDeletion(Id, request);

            _logger.Debug("The replication delete volume images job '{0}' for the remote replicated agent '{1}' ({2}) has been started. ", jobId, DisplayName, Id);
        }

        public void StartMetadataUpdate(IEnumerable<ReplicatedVolumeImageMetadataInfo> replicatedVolumeImageMetadata, Guid jobId)
        {
            // AgentInfo is a full snapshot of the agent's local configuration built by
            // GetAgentInfo, so each metadata update carries the current protection, retention,
            // certificate and encryption key data along with the image metadata.
            var request = new StartMetadataUpdateRequest()
            {
                MetadataInfoCollection = new ReplicatedVolumeImageMetadataInfoCollection(),
                AgentInfo = GetAgentInfo(),
                JobId = jobId
            };

            foreach (var metadata in replicatedVolumeImageMetadata)
                request.MetadataInfoCollection.Add(metadata);

            GetCoreReplicationClient().StartMetadataUpdate(Id, request);

            _logger.Debug("The replication update metadata job '{0}' for the remote replicated agent '{1}' ({2}) has been started.", jobId, DisplayName, Id);
        }

        public void StartVolumeImagesTransfer(Guid jobId)
        {
            GetCoreReplicationClient().StartVolumeImagesTransfer(Id, jobId);
            _logger.Debug("The replication transfer job '{0}' for the remote replicated agent '{1}' ({2}) has been started. ", jobId, DisplayName, Id);
        }

        public Guid StartNewVolumeImageReplicationSession(ICoreReplicationClient coreReplicationClient, StartVolumeImageReplicationSessionRequest request)
        {
            // Both public session starters go through one helper, which stamps the agent id and
            // picks the client call from the directO3E flag.
            return StartVolumeImageReplicationSessionInternal(coreReplicationClient, request, directO3E: false);
        }

        public Guid StartNewO3EDirectVolumeImageReplicationSession(ICoreReplicationClient coreReplicationClient, StartO3EDirectVolumeImageReplicationSessionRequest request)
        {
            return StartVolumeImageReplicationSessionInternal(coreReplicationClient, request, directO3E: true);
        }

        public HttpResponseMessage NegotiateMissingRecords(ICoreReplicationClient coreReplicationClient, Guid jobId, Guid sessionId, Stream data, ISpeedLimiter speedLimiter, CancellationToken cancellationToken)
        {
            _logger.Trace("Negotiating missing records for the remote replicated agent '{0}' ({1}). Job '{2}'; Session '{3}' ",
                                          DisplayName, Id, jobId, sessionId);

            // The HTTP response from the target is returned to the caller as is; this method
            // neither reads nor disposes it.
            return coreReplicationClient.NegotiateMissingRecords(Id, jobId, sessionId, data, speedLimiter, cancellationToken);
        }

        public HttpResponseMessage O3EDirectNegotiateData(ICoreReplicationClient coreReplicationClient, Guid jobId, Guid sessionId, Stream requestFromMaster, CancellationToken cancellationToken)
        {
            return coreReplicationClient.O3EDirectNegotiateData(Id, jobId, sessionId, requestFromMaster, cancellationToken);
        }

        public void TransferMissingRecords(ICoreReplicationClient coreReplicationClient, Guid jobId, Guid sessionId, Stream data, ISpeedLimiter speedLimiter, CancellationToken cancellationToken)
        {
            _logger.Trace("Transferring missing records for the remote replicated agent '{0}' ({1}). Transfer job '{2}'; Session '{3}' ",
                                          DisplayName, Id, jobId, sessionId);

            coreReplicationClient.TransferMissingRecords(Id, jobId, sessionId, data, speedLimiter, cancellationToken);
        }

        public IBitmap GetVolumeImageTransferredBlocks(Guid sessionId, CancellationToken cancellationToken)
        {
            // The client call runs on a worker task so that the token can end the wait; see
            // CallWithCancellation for what a cancellation does.
            return CallWithCancellation(() => GetCoreReplicationClient().GetVolumeImageTransferredBlocks(sessionId), cancellationToken);
        }

        public IBitmap GetTransferredBlocksForParticularVolumeImage(Guid agentId, Guid volumeDriverId, uint epoch, CancellationToken cancellationToken)
        {
            // Unlike the other calls, this one uses the agentId argument instead of this
            // instance's Id, so it can ask about any agent's image on the target.
            return CallWithCancellation(() => GetCoreReplicationClient().GetTransferredBlocksForParticularVolumeImage(agentId, volumeDriverId, epoch), cancellationToken);
        }

        public void EndVolumeImageReplicationSession(ICoreReplicationClient coreReplicationClient, Guid jobId, Guid sessionId, bool commit)
        {
            _logger.Debug("Ending volume image replication session '{0}' for the remote replicated agent '{1}' ({2}). Transfer job '{3}'.", sessionId, DisplayName, Id, jobId);

            coreReplicationClient.EndVolumeImageReplicationSession(Id, jobId, sessionId, commit);
        }

        public void StartEndingVolumeImageReplicationSession(ICoreReplicationClient coreReplicationClient, Guid jobId, Guid sessionId, bool commit)
        {
            _logger.Debug("Starting ending volume image replication session '{0}' for the remote replicated agent '{1}' ({2}). Transfer job '{3}'.", sessionId, DisplayName, Id, jobId);

            // Unlike EndVolumeImageReplicationSession this goes through the client's StartEnding
            // call; PokeVolumeImageCommittingProcess uses the same job and session ids to query
            // the commit afterwards.
            coreReplicationClient.StartEndingVolumeImageReplicationSession(Id, jobId, sessionId, commit);
        }

        public bool PokeVolumeImageCommittingProcess(Guid jobId, Guid sessionId)
        {
            return GetCoreReplicationClient().PokeVolumeImageCommittingProcess(Id, jobId, sessionId);
        }

        public void UpdatePairingStateAndInfo(ReplicationPairingState corePairingState, RemoteCoreAgentInfoStatus agent)
        {
            // Set when any of the three tracked fields changes, so that a change in the remote
            // status re-queues the agent for replication.
            bool requiresSave = false;
            // A null agent leaves the status unchanged and skips the queue, but the persisted
            // pairing state is still refreshed below.
            if (agent != null)
            {
                if (_agentInfoAndStatus.PairingState != agent.PairingState)
                {
                    _agentInfoAndStatus.PairingState = agent.PairingState;
                    requiresSave = true;
                }

                if (_agentInfoAndStatus.PauseReplication != agent.PauseReplication)
                {
                    _agentInfoAndStatus.PauseReplication = agent.PauseReplication;
                    requiresSave = true;
                }

                // A new mode is accepted only when its integer value is a defined ReplicationMode
                // member; an undefined value from the other side is ignored and does not trigger a
                // save.
                if ((_agentInfoAndStatus.ReplicationMode != agent.ReplicationMode) && EnumExtension.IsEnumDefined<ReplicationMode>((int)agent.ReplicationMode))
                {
                    _logger.Debug("Replication mode was changed on source from '{0}' to '{1}'", _agentInfoAndStatus.ReplicationMode, agent.ReplicationMode);
                    _agentInfoAndStatus.ReplicationMode = agent.ReplicationMode;
                    requiresSave = true;
                }
            }

            if (requiresSave)
            {
                // Not forced, so VerifyReplicationAvailability performs no checks and the agent is
                // queued directly.
                AddToReplicationQueue(false, false);
            }

            // Runs on every call, even with no change, copying the cached pairing state into the
            // agent's persisted entry for this core.
            UpdateAgentPairingState();
            _logger.Trace("Pairing state for the remote replicated agent '{0}' ({1}) has been updated. New state is '{2}'.", DisplayName, Id, PairingState);
        }

        public int RecoveryPointsCount()
        {
            return GetCoreReplicationClient().GetAgentRecoveryPointsCount(Id);
        }

        public void Delete()
        {
            // Throws ArgumentException when the agent has no entry for this target core, in which
            // case the delete is not logged.
            RemoveRemoteSlaveCoreFromAgentReplicationSettings();
            _logger.Debug("The remote replicated agent '{0}' ({1}) has been deleted.", DisplayName, Id);
        }

        public void PauseReplication(bool cancelRunningJobs)
        {
            var agent = AgentsProvider.AllKnownAgents[Id];
            var agentReplicationSettings = agent.Configuration.ReplicationSettings.Get();
            var agentRemoteSlaveCoreSetting = FindAgentRemoteSlaveCoreSettingWithVerify(agentReplicationSettings);

            // Already paused: returns without cancelling jobs, saving or raising an event, so
            // repeated calls are harmless.
            if (agentRemoteSlaveCoreSetting.PauseReplication)
            {
                return;
            }

            if (cancelRunningJobs)
            {
                // Running jobs for this agent and this target core only are cancelled before the
                // pause is saved.
                CancelReplicationJobs();
            }

            agentRemoteSlaveCoreSetting.PauseReplication = true;
            // The settings object is written back whole because the flag was changed on the copy
            // returned by Get; the agent info cache is then cleared so later reads reflect the
            // pause.
            agent.Configuration.ReplicationSettings.Set(agentReplicationSettings);
            agent.RemoveAgentInfoCache();

            EventGenerator.GenerateEvent<ReplicationPausedOnAgentEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(Id));

            _logger.Debug("Replication for the remote replicated agent '{0}' ({1}) has been paused.", DisplayName, Id);
        }

        public void ResumeReplication()
        {
            var agent = AgentsProvider.AllKnownAgents[Id];
            var agentReplicationSettings = agent.Configuration.ReplicationSettings.Get();
            var agentRemoteSlaveCoreSetting = FindAgentRemoteSlaveCoreSettingWithVerify(agentReplicationSettings);

            // Not paused: returns without saving, raising an event or queueing.
            if (agentRemoteSlaveCoreSetting.PauseReplication == false)
            {
                return;
            }

            agentRemoteSlaveCoreSetting.PauseReplication = false;
            agent.Configuration.ReplicationSettings.Set(agentReplicationSettings);
            agent.RemoveAgentInfoCache();

            EventGenerator.GenerateEvent<ReplicationResumedOnAgentEvent, AgentReplicationEventDetailsInfo>(new AgentReplicationEventDetailsInfo(Id));

            // Queued right after resuming so that replication picks up again without waiting; not
            // forced, so no availability check blocks the queueing.
            AddToReplicationQueue(false, false);

            _logger.Debug("Replication for the remote replicated agent '{0}' ({1}) has been resumed.", DisplayName, Id);
        }

        public void SetLatestReplicatedRecoveryPoint(DateTime utcCreatedTimestamp)
        {
            var agent = AgentsProvider.AllKnownAgents[Id];
            var agentReplicationSettings = agent.Configuration.ReplicationSettings.Get();
            var agentRemoteSlaveCoreSetting = FindAgentRemoteSlaveCoreSettingWithVerify(agentReplicationSettings);

            // The stored timestamp only moves forward: with 10:00 stored, 09:00 or 10:00 is
            // ignored and 11:00 is saved; an older value never overwrites a newer one.
            if (agentRemoteSlaveCoreSetting.LastReplicatedRecoveryPointTimestamp < utcCreatedTimestamp)
            {
                agentRemoteSlaveCoreSetting.LastReplicatedRecoveryPointTimestamp = utcCreatedTimestamp;
                agent.Configuration.ReplicationSettings.Set(agentReplicationSettings);
                _logger.Debug("Latest replicated recovery point for the remote replicated agent '{0}' ({1}) has been set to {2} in UTC.", DisplayName, Id, utcCreatedTimestamp);
            }
        }

        public Guid StartRemoteReplicationJob(RemoteReplicationJobRequest remoteReplicationJobRequest)
        {
            var jobId = GetCoreReplicationClient().StartRemoteReplicationJob(remoteReplicationJobRequest);
            _logger.Debug("The remote replication job '{0}' for the remote replicated agent '{1}' ({2}) has been started. ", jobId, DisplayName, Id);
            return jobId;
        }

        public BackgroundJobInfo SyncRemoteReplicationJob(RemoteSyncReplicationJobRequest requestSync)
        {
            var jobInfo = GetCoreReplicationClient().SyncRemoteReplicationJob(requestSync);
            _logger.Trace("The remote sync replication job '{0}' for the remote replicated agent '{1}' ({2}) has been started. ", jobInfo.Id, DisplayName, Id);
            return jobInfo;
        }

        public O3ERemoteConnectionDescription GetRemoteAgentRepositoryConnectionDescription(Guid jobId, Guid sessionId)
        {
            return GetCoreReplicationClient().GetRemoteAgentRepositoryConnectionDescription(Id, jobId, sessionId);
        }

        public void SendSnapshotIndividualBitmap(Guid jobId, Guid sessionId, IBitmap individualBitmap, CancellationToken cancellationToken)
        {
            GetCoreReplicationClient().SendSnapshotIndividualBitmap(Id, jobId, sessionId, individualBitmap, cancellationToken);
        }

        public void SendRemoteSnapshotFileScid(Guid jobId, Guid sessionId, ulong scid)
        {
            GetCoreReplicationClient().SendRemoteSnapshotFileScid(Id, jobId, sessionId, scid);
        }

        public O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo(Guid jobId, Guid sessionId)
        {
            return GetCoreReplicationClient().GetRemoteSnapshotFileInfo(Id, jobId, sessionId);
        }

        public RecoveryPointSummaryInfoCollection GetRecoveryPoints()
        {
            return GetCoreReplicationClient().GetAgentRecoveryPoints(Id);
        }

        public RecoveryPointSummaryInfoCollection SelectRangeRecoveryPoints(int skipCount, int maxCount)
        {
            return GetCoreReplicationClient().SelectRangeAgentRecoveryPoints(Id, skipCount, maxCount);
        }

        public bool ReplicationAvailabilityFromCache()
        {
            // Uses cached status only, so no live call is made to the target and no failure event
            // is raised.
            return IsReplicationAvailable(true);
        }

        public bool CurrentReplicationAvailability()
        {
            // Performs the live check against the target and raises
            // ForceAgentReplicationToRemoteSlaveCoreFailedEvent if it fails.
            return IsReplicationAvailable(false, true);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
        public RemoteCoreAgentInfo GetInfo(bool forceRefresh)
        {
            // The result is assembled from three sources: the shared status object, the agent's
            // persisted settings entry for this core, and the pairing status fetched from the
            // target core.
            var result = new RemoteCoreAgentInfo
            {
                AgentInfo = _agentInfoAndStatus.AgentInfo,
                PairingState = _agentInfoAndStatus.PairingState
            };

            // Job info is looked up only while paired; otherwise JobInfo keeps its default.
            if (_agentInfoAndStatus.PairingState == ReplicationPairingState.Paired)
            {
                result.JobInfo = GetJobInfoForAgent(Id);
            }

            var agentFromProvider = AgentsProvider.AllKnownAgents[Id];
            AgentReplicationSettings agentReplicationSettings = agentFromProvider.Configuration.ReplicationSettings.Get();

            // With no replication settings the timestamps and local pause flag keep their
            // defaults; with settings but no entry for this core,
            // FindAgentRemoteSlaveCoreSettingWithVerify throws.
            if (agentReplicationSettings != null)
            {
                AgentRemoteSlaveCoreSetting agentRemoteSlaveCoreSetting = FindAgentRemoteSlaveCoreSettingWithVerify(agentReplicationSettings);
                result.LastReplicatedRecoveryPointTimestamp = agentRemoteSlaveCoreSetting.LastReplicatedRecoveryPointTimestamp;
                result.LastSeededRecoveryPointTimestamp = agentRemoteSlaveCoreSetting.LastSeededRecoveryPointTimestamp;
                result.PauseReplication = agentRemoteSlaveCoreSetting.PauseReplication;
            }

            // Set first from the cached status and overwritten below when the target's pairing
            // status lists this agent, so the target's own answer wins when present.
            result.RemotePauseReplication = _agentInfoAndStatus.PauseReplication;
            result.IsCluster = agentFromProvider.IsCluster;
            result.ParentClusterAgentId = agentFromProvider.ParentClusterId;
            result.ParentAgentId = agentFromProvider.ParentAgentId;
            result.SupportRollup = _agentInfoAndStatus.SupportRollup;
            result.ReplicationMode = _agentInfoAndStatus.ReplicationMode;
            result.RemoteCoreId = _slaveCore.Id;
            result.IsReplicationAvailable = IsReplicationAvailable(true);

            // forceRefresh is passed through to the target core, which decides whether a cached
            // pairing status may be used.
            ReplicationPairingStatus pairingStatus = _slaveCore.GetPairingStatus(forceRefresh);

            var curAgent = pairingStatus.Agents.FirstOrDefault(x => x.AgentInfo.Id == Id);
            if (curAgent != null)
            {
                result.FreeSpace = curAgent.FreeSpace;
                result.RemotePauseReplication = curAgent.PauseReplication;
            }

            result.AgentType = agentFromProvider.AgentType;
            result.MachineFlags = agentFromProvider.MachineFlags;
            result.IsOutgoingReplicationAvailable = _slaveCore.IsReachable;

            return result;
        }

        public RemoteCoreAgentInfoSummary GetSummaryInfo()
        {
            // IsReplicationPaused reads the persisted settings entry, so this throws
            // ArgumentException when the agent has no entry for this target core.
            return new RemoteCoreAgentInfoSummary()
            {
                Id = Id,
                PairingState = PairingState,
                PauseReplication = IsReplicationPaused,
                RemotePauseReplication = IsRemoteReplicatedAgentPaused,
                IsReplicationAvailable = IsReplicationAvailable(true)
            };
        }

        public void AddToReplicationQueue(bool isForced, bool forceFixOrphans, IEnumerable<string> forcedVolumeImageIds = null)
        {
            // Throws ReplicationException for a forced request that cannot proceed, so nothing is
            // queued in that case.
            VerifyReplicationAvailability(isForced, forceFixOrphans, forcedVolumeImageIds);
            _logger.Debug("Add replication process for agent '{0}' ({1}) with forced '{2}'", DisplayName, Id, isForced);

            ReplicationService.AddAgentToReplicationQueue(this, isForced, forceFixOrphans, forcedVolumeImageIds);
        }

        public void VerifyReplicationAvailability(bool isForced, bool forceFixOrphans, IEnumerable<string> forcedVolumeImageIds = null)
        {
            // Only forced requests are checked, and not while this agent is being copied to a seed
            // drive; every other call returns without checks.
            if (isForced && !IsCopyToSeedDrive)
            {
                string finalMessage;
                // Cached checks first: on failure the event carries the general list of possible
                // causes, since no specific error is known.
                if (!IsReplicationAvailable(true))
                {
                    NotifyForceReplicationHasFailed(out finalMessage);
                    throw new ReplicationException(finalMessage);
                }

                // Then a live check against the target with events enabled, so finalMessage is set
                // by NotifyForceReplicationHasFailed whenever this returns false.
                if (!VerifyReplicationAbility(out finalMessage, false, isForced))
                {
                    throw new ReplicationException(finalMessage);
                }
            }
        }
        #endregion

        private bool IsReplicationAvailable(bool useCachedStatus, bool generateFailedEvent = false)
        {
            string ignored;
            // The terms short-circuit in order: missing settings stop evaluation before
            // IsReplicationPaused reads them, and the possibly remote VerifyReplicationAbility
            // runs only after every cheaper check has passed. With useCachedStatus true that last
            // term is always true.
            return AgentsProvider.AllKnownAgents[Id].Configuration.ReplicationSettings.Get() != null &&
                   _slaveCore.IsReplicationAvailable(useCachedStatus) &&
                   !AgentInfoAndStatus.PauseReplication &&
                   !IsReplicationPaused &&
                   PairingState == ReplicationPairingState.Paired &&
                   VerifyReplicationAbility(out ignored, useCachedStatus, generateFailedEvent);
        }

        private RemoteReplicatedAgentInfo GetAgentInfo()
        {
            // Builds the agent snapshot sent with StartMetadataUpdate; each setting is read
            // through its own Get call on the agent's configuration.
            var agent = AgentsProvider.AllKnownAgents[Id];
            var agentConfigurationController = agent.Configuration;

            return new RemoteReplicatedAgentInfo
            {
                AgentProtectionConfiguration = agentConfigurationController.OfProtection.Get(),
                AgentRetentionPolicy = agentConfigurationController.RetentionPolicy.Get(),
                SerializedAgentClientCertificate = GetAgentClientCertificate(agent),
                AgentProtectionSettings = agentConfigurationController.ProtectionSettings.Get(),
                AgentSqlSettings = agentConfigurationController.SqlSettings.Get(),
                AgentLogTruncationSettings = new AgentLogTruncationSettings()
                {
                    TruncateSqlLogs = agentConfigurationController.SqlSettings.Get().EnableNightlyLogTruncation,
                    TruncateExchangeLogs = agentConfigurationController.ExchangeSettings.Get().EnableNightlyLogTruncation
                },
                AgentExchangeServerSettings = agentConfigurationController.ExchangeSettings.Get(),
                AgentRecoveryPointCheckSettings = agentConfigurationController.RecoveryPointCheckSettings.Get(),
                AgentTransferConfiguration = agentConfigurationController.OfTransfer.Get(),
                EncryptionKey = GetExportedEncryptionKey(agent.EncryptionKeyId),
                RemoteReplicatedAgentData =
                        {
                            AgentMetadata = agent.GetCachedMetadata(false),
                            AgentSummaryMetadata = agent.GetCachedSummaryMetadata()
                        }
            };
        }

        private ExportedKey GetExportedEncryptionKey(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                // The exported key is renamed with the replicated key name pattern, filled with
                // its current name and the local machine name, before it is sent.
                var key = EncryptionKeyService.ExportKey(id);
                key.Name = String.Format(
                    CultureInfo.InvariantCulture,
                    ReplicationLocalization.ReplicatedKeyNamePattern,
                    key.Name,
                    Environment.MachineName);

                return key;
            }

            return null;
        }

        private string GetAgentClientCertificate(IAgent agent)
        {
            var agentProtectionSettings = agent.Configuration.ProtectionSettings.Get();

            // A certificate already serialized in the protection settings is returned as stored.
            if (!string.IsNullOrEmpty(agentProtectionSettings.ClientCertificate))
            {
                return agentProtectionSettings.ClientCertificate;
            }
            else
            {
                // Otherwise the certificate is looked up in storage by thumbprint; if found, the
                // result of TrySaveValidCertificate is written into the protection settings so
                // later calls can take the first branch, and the freshly serialized certificate is
                // returned.
                var certificate = CertificateService.GetValidCertificateByThumbprintFromStorage(agentProtectionSettings.ClientCertificateThumbprint);
                if (certificate != null)
                {
                    agentProtectionSettings.ClientCertificate = CertificateService.TrySaveValidCertificate(certificate);
                    _logger.Debug("Writing serialized agent client certificate with thumbprint {0} to the registry", certificate.Thumbprint);

                    agent.Configuration.ProtectionSettings.Set(agentProtectionSettings);
                    return CertificateService.SerializeCertificate(certificate);
                }

                // No stored value and no certificate for the thumbprint: the snapshot is sent
                // without a client certificate.
                return null;
            }
        }

        private BackgroundJobInfo GetJobInfoForAgent(Guid agentId)
        {
            var jobInfoCollection = BackgroundJobsProvider.AllJobsInfo;
            if (jobInfoCollection.Any())
            {
                // Returns the first job that includes this agent and whose request is a
                // ReplicationJobRequest aimed at this target core; jobs of other types or for
                // other cores are skipped, and null is returned when none match.
                return jobInfoCollection.Where(job => job.Request.AgentIds.Contains(agentId))
                                        .Select(job => new { job, request = job.Request as ReplicationJobRequest })
                                        .Where(a => a.request != null && a.request.RemoteSlaveCoreId == CoreId)
                                        .Select(a => a.job)
                                        .FirstOrDefault();
            }

            return null;
        }

        private void RemoveRemoteSlaveCoreFromAgentReplicationSettings()
        {
            var agent = AgentsProvider.AllKnownAgents[Id];
            var agentReplicationSettings = agent.Configuration.ReplicationSettings.Get();
            var agentRemoteSlaveCoreSetting = FindAgentRemoteSlaveCoreSettingWithVerify(agentReplicationSettings);

            // Removes only this core's entry; entries for other target cores stay in the agent's
            // settings.
            agentReplicationSettings.AgentRemoteSlaveCoreSettings.Remove(agentRemoteSlaveCoreSetting);
            agent.Configuration.ReplicationSettings.Set(agentReplicationSettings);
        }

        private void UpdateAgentPairingState()
        {
            var agent = AgentsProvider.AllKnownAgents[Id];
            var agentReplicationSettings = agent.Configuration.ReplicationSettings.Get();
            var agentRemoteSlaveCoreSetting = FindAgentRemoteSlaveCoreSettingWithVerify(agentReplicationSettings);

            agentRemoteSlaveCoreSetting.AgentPairingState = AgentInfoAndStatus.PairingState;
            agent.Configuration.ReplicationSettings.Set(agentReplicationSettings);
        }

        private AgentRemoteSlaveCoreSetting FindAgentRemoteSlaveCoreSetting(AgentReplicationSettings replicationSettings)
        {
            // SingleOrDefault returns null when no entry matches and throws
            // InvalidOperationException when two entries share the same target core id.
            return replicationSettings.AgentRemoteSlaveCoreSettings.SingleOrDefault(x => x.RemoteSlaveCoreId == CoreId);
        }

        private AgentRemoteSlaveCoreSetting FindAgentRemoteSlaveCoreSettingWithVerify(AgentReplicationSettings setting)
        {
            var agentRemoteSlaveCoreSetting = FindAgentRemoteSlaveCoreSetting(setting);
            if (agentRemoteSlaveCoreSetting == null)
            {
                // Every caller that changes or reads a per-core setting goes through here, so a
                // missing entry surfaces as an ArgumentException naming this agent.
                throw new ArgumentException(SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.CouldNotFindRemoteSlaveCoreInAgentReplicationSettings, Id));
            }

            return agentRemoteSlaveCoreSetting;
        }

        private void CancelReplicationJobs()
        {
            BackgroundJobsProvider.GetActiveJobs<IReplicationJob>()
                                  .Where(job => job.AgentId == Id && job.SlaveCoreId == CoreId)
                                  .ForEach(job => job.Cancel());
        }

        private ICoreReplicationClient GetCoreReplicationClient()
        {
            // Every remote operation without a client argument gets its client through here; the
            // session and transfer methods instead use the client their caller passes in.
            return RemoteSlaveCore.GetCoreReplicationClient();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
        private bool VerifyReplicationAbility(out string finalMessage, bool useCachedStatus, bool generateFailedEvent = false)
        {
            finalMessage = null;
            // With cached status no call is made and the method returns true, so the live check
            // happens only when useCachedStatus is false.
            if (!useCachedStatus)
            {
                try
                {
                    GetCoreReplicationClient().VerifyReplicationAbility(Id);
                }
                catch (WCFClientBase.InvalidResponseException ex)
                {
                    if (generateFailedEvent)
                    {
                        // A 404 from the target is reported with the offline-or-missing message;
                        // any other status uses the inner exception's message, or the exception's
                        // own when there is none.
                        var statusMessage = ex.StatusCode == System.Net.HttpStatusCode.NotFound
                                                ? SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.ReplicationTargetIsOfflineOrDoesNotExist, WhiteLabelingService.WhiteLabelingInfo.CoreProductName)
                                                : ex.InnerException == null ? ex.Message : ex.InnerException.Message;

                        // finalMessage is set only when an event is generated; otherwise it stays
                        // null and the caller gets just false.
                        NotifyForceReplicationHasFailed(out finalMessage, statusMessage);
                    }

                    _logger.DebugException(ex, ex.Message);
                    return false;
                }
                catch (Exception ex)
                {
                    // Any other failure, including network errors, also counts as unable to
                    // replicate instead of propagating.
                    if (generateFailedEvent)
                    {
                        string statusMessage = ex.InnerException == null
                                                   ? ex.Message
                                                   : ex.InnerException.Message;

                        NotifyForceReplicationHasFailed(out finalMessage, statusMessage);
                    }

                    _logger.DebugException(ex, ex.Message);
                    return false;
                }
            }

            return true;
        }

        private void NotifyForceReplicationHasFailed(out string finalMessage, string statusMessage = null)
        {
            string mainMessage = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.ForceReplicationOfTheAgentHasFailed, WhiteLabelingService.WhiteLabelingInfo.AgentProductName, DisplayName,
                                                       WhiteLabelingService.WhiteLabelingInfo.CoreProductName,
                                                       _slaveCore.DisplayName);
            // When no specific reason is given, the general three-cause text from
            // ComposeReplicationFailedGeneralMessage is used.
            string firstReason = String.IsNullOrEmpty(statusMessage)
                               ? ComposeReplicationFailedGeneralMessage()
                               : statusMessage;

            // The message is the main sentence, a header line, then the reason text, separated by
            // newlines; the same text goes into the event and back to the caller for the
            // exception.
            string message = mainMessage + Environment.NewLine + ReplicationLocalization.ThisErrorCouldBeCausedByOneOfTheFollowing + Environment.NewLine + firstReason;

            // The event is raised for this target core with this agent as the only affected id,
            // and the message is wrapped in a ServerError as its error details.
            var details =
                new OutgoingAgentReplicationEventDetailsInfo(CoreId)
                {
                    AgentIds = new[] { Id },
                    ErrorDetails = new WCFClientBase.ServerError(new ReplayException(message))
                };

            finalMessage = message;
            EventGenerator.GenerateEvent<ForceAgentReplicationToRemoteSlaveCoreFailedEvent, OutgoingAgentReplicationEventDetailsInfo>(details);
        }

        private string ComposeReplicationFailedGeneralMessage()
        {
            string failure1 = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.ReplicationForAgentCouldBePausedOnTargetOrSourceCore,
                                                   WhiteLabelingService.WhiteLabelingInfo.AgentProductName, WhiteLabelingService.WhiteLabelingInfo.CoreProductName);
            string failure2 = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.ReplicationStateForAgentCouldNotBeEstablished,
                                                    WhiteLabelingService.WhiteLabelingInfo.AgentProductName, WhiteLabelingService.WhiteLabelingInfo.CoreProductName);
            string failure3 = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.NetworkConnectionCouldNotBeEstablishedWithTargetCore,
                                                                                                                        WhiteLabelingService.WhiteLabelingInfo.CoreProductName);

            // Joins the three possible causes with newlines, one cause per line.
            return failure1 + Environment.NewLine + failure2 + Environment.NewLine + failure3;
        }

        private Guid StartVolumeImageReplicationSessionInternal(ICoreReplicationClient coreReplicationClient, StartVolumeImageReplicationSessionRequest request, bool directO3E)
        {
            // The agent id is stamped on the caller's request object, overwriting any value it
            // had.
            request.AgentId = Id;
            Guid sessionId;
            if (directO3E)
            {
                // The cast holds when the request comes from
                // StartNewO3EDirectVolumeImageReplicationSession, the only caller that passes
                // true.
                sessionId = coreReplicationClient.StartNewO3EDirectVolumeImageReplicationSession((StartO3EDirectVolumeImageReplicationSessionRequest)request);
            }
            else
            {
                sessionId = coreReplicationClient.StartNewVolumeImageReplicationSession(request);
            }

            // Guid.Empty from the target means no session was opened; it is logged and then
            // returned to the caller unchanged. The session id is placeholder {2} in the first
            // message and unused in the second.
            _logger.Debug(sessionId != Guid.Empty
                                ? "New volume image replication session '{2}' for the remote replicated agent '{0}' ({1}) has been started."
                                : "Can't start new volume image replication session for the remote replicated agent '{0}' ({1}).",
                          DisplayName, Id, sessionId);

            return sessionId;
        }

        private static T CallWithCancellation<T>(Func<T> functionToCall, CancellationToken cancellationToken)
        {
            // The call runs on a pool thread started without the token, so a cancellation ends
            // only the wait here and the call itself keeps running.
            var task = Task.Run(() => functionToCall());
            try
            {
                // When the token is cancelled the wait throws OperationCanceledException, which is
                // not caught here and reaches the caller.
                task.Wait(cancellationToken);
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException != null)
                {
                    // A failed call surfaces from Wait as an AggregateException; its inner
                    // exception is rethrown so callers see the client's own exception type.
                    throw ex.InnerException;
                }

                throw;
            }

            // Reached only after the task has finished successfully, so reading Result does not
            // block.
            var result = task.Result;
            return result;
        }
    }
}
