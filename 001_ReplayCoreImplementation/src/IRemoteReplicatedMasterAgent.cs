/*
 * One agent replicated from a remote master core. It links back to its IRemoteMasterCore and
 * carries the core id, agent id, repository id, pairing state and info with status. Its calls
 * cover a replication job: starting or syncing the job, then opening a volume image session (plain
 * or O3E direct), negotiating and transferring missing records through streams, and ending the
 * session with or without commit. It also reports recovery points and volume image info. Handle
 * members start rollup, volume image deletion, metadata update and transfer jobs, and all but
 * transfer also report progress and can be cancelled.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.Utilities;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Repositories.Exceptions;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Core.Implementation.Diagnostics;
using Replay.Core.Implementation.Replication.Jobs;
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
using Replay.Core.Implementation.Replication;

namespace Replay.Core.Implementation
{
    public interface IRemoteReplicatedMasterAgent
    {
        Guid CoreId { get; }
        Guid Id { get; }
        string DisplayName { get; set; }
        IRemoteMasterCore RemoteMasterCore { get; }
        bool IsRunningReplication { get; }
        Guid RepositoryId { get; }
        ReplicationPairingState PairingState { get; }
        RemoteCoreAgentInfoStatus AgentInfoAndStatus { get; }
        /// <summary>
        /// This event is a plain Action with no arguments, unlike the EventHandler event on
        /// IRemoteCore.
        /// </summary>
        event Action ConfigurationChanged;
        void Initialize();
        Guid StartRemoteReplicationJob(RemoteReplicationJobRequest request);
        BackgroundJobInfo SyncRemoteReplicationJob(RemoteSyncReplicationJobRequest requestSync);
        /// <summary>
        /// The blocks transferred for one volume driver and epoch are written into the given
        /// stream, not returned.
        /// </summary>
        void GetTransferredBlocksForParticularVolumeImage(Guid volumeDriverId, uint epoch, Stream blocks);
        /// <summary>
        /// These five O3E direct calls match members of IO3EDirectVolumeImageReplicationSession by
        /// name, with a jobId and a sessionId added to pick the session.
        /// </summary>
        void O3EDirectNegotiateData(Guid jobId, Guid sessionId, Stream requestFromMaster, Stream responseFromSlave);
        void SetSnapshotIndividualBitmap(Guid jobId, Guid sessionId, Stream bitmap);
        void SetSnapshotFileScid(Guid jobId, Guid sessionId, UInt64 scid);
        O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo(Guid jobId, Guid sessionId);
        O3ERemoteConnectionDescription GetRepositoryConnectionDescription(Guid jobId, Guid sessionId);
        /// <summary>
        /// Pages through recovery points by a skip count and a maximum count, and
        /// RecoveryPointsCount gives the total to page over.
        /// </summary>
        RecoveryPointSummaryInfoCollection SelectRangeRecoveryPoints(int skipCount, int maxCount);
        int RecoveryPointsCount();
        bool IsReplicationAvailable();
        RemoteCoreAgentInfo GetInfo();
        RemoteCoreAgentInfoSummary GetInfoSummary();
        /// <summary>
        /// Takes a MasterCorePairingStatus, the same type that IRemoteMasterCore.SyncPairingStatus
        /// accepts as an optional argument.
        /// </summary>
        RemoteCoreAgentInfo SyncInfo(MasterCorePairingStatus pairingInfo);
        void RequestForceReplication(bool forceFixOrphans);
        /// <summary>
        /// cancelRunningJobs is passed along with the pause, and ResumeReplication takes no
        /// arguments.
        /// </summary>
        void PauseReplication(bool cancelRunningJobs);
        void ResumeReplication();
        void Delete(bool deleteRecoveryPoints);
        /// <summary>
        /// Both session starters return a Guid, the type the later session calls take as sessionId.
        /// </summary>
        Guid StartNewVolumeImageReplicationSession(StartVolumeImageReplicationSessionRequest request);
        Guid StartNewO3EDirectVolumeImageReplicationSession(StartO3EDirectVolumeImageReplicationSessionRequest request);
        /// <summary>
        /// recordsOnMaster is the input stream and missingRecordsOnSlave is the stream the answer
        /// goes into.
        /// </summary>
        void NegotiateMissingRecords(Guid jobId, Guid sessionId, Stream recordsOnMaster, Stream missingRecordsOnSlave);
        void TransferMissingRecords(Guid jobId, Guid sessionId, Stream missingRawRecords);
        void EndVolumeImageReplicationSession(Guid jobId, Guid sessionId, bool commit);
        /// <summary>
        /// StartEndingVolumeImageReplicationSession and PokeVolumeImageCommittingProcess use the
        /// same job and session ids as EndVolumeImageReplicationSession, and Poke returns a bool.
        /// </summary>
        void StartEndingVolumeImageReplicationSession(Guid jobId, Guid sessionId, bool commit);
        bool PokeVolumeImageCommittingProcess(Guid jobId, Guid sessionId);
        /// <summary>
        /// These three overloads take the session object instead of ids. End takes
        /// IVolumeImageReplicationSessionBase, so it also accepts an O3E direct session, while
        /// negotiation and transfer take IVolumeImageReplicationSession.
        /// </summary>
        void NegotiateMissingRecords(IVolumeImageReplicationSession session, Stream recordsOnMaster, Stream missingRecordsOnSlave);
        void TransferMissingRecords(IVolumeImageReplicationSession session, Stream missingRawRecords);
        void EndVolumeImageReplicationSession(IVolumeImageReplicationSessionBase session, bool commit);
        void VerifyReplicationAbility();
        void UpdatePairingState(ReplicationPairingState newState);
        /// <summary>
        /// Each Handle start comes in pairs: one form takes only the data, and the Job form also
        /// takes a jobId (or, for deletion, a request object). Rollup takes cells as an IEnumerable
        /// or a GranularityCellsCollection, and metadata takes an ICollection or an IEnumerable.
        /// </summary>
        void HandleStartRollup(IEnumerable<RollupGranularityCell> granularityCells);
        void HandleStartRollupJob(GranularityCellsCollection granularityCells, Guid jobId);
        void HandleStartVolumeImagesDeletion(IEnumerable<string> volumeImagesToDelete);
        void HandleStartVolumeImagesDeletionJob(StartRemoteVolumeImagesDeletionRequest request);
        void HandleStartMetadataUpdate(ICollection<ReplicatedVolumeImageMetadataInfo> replicatedVolumeImageMetadata, RemoteReplicatedAgentInfo agentInfo);
        void HandleStartMetadataUpdateJob(IEnumerable<ReplicatedVolumeImageMetadataInfo> replicatedVolumeImageMetadata, RemoteReplicatedAgentInfo agentInfo, Guid jobId);
        void HandleStartTransferJob(Guid jobId);
        /// <summary>
        /// All three progress getters return BackgroundJobInfo, the type that
        /// SyncRemoteReplicationJob also returns.
        /// </summary>
        BackgroundJobInfo HandleGetRollupProgress();
        BackgroundJobInfo HandleGetVolumeImagesDeletionProgress();
        BackgroundJobInfo HandleGetMetadataUpdateProgress();
        void HandleCancelRollup();
        void HandleCancelVolumeImagesDeletion();
        void HandleCancelMetadataUpdate();
        void CancelReplication();
        RecoveryPointSummaryInfoCollection GetRecoveryPoints();
        /// <summary>
        /// The basic and orphaned volume image lists share the
        /// SummaryReplicatedVolumeImageInfoCollection type.
        /// </summary>
        SummaryReplicatedVolumeImageInfoCollection GetBasicReplicatedVolumeImagesInfo();
        SummaryReplicatedVolumeImageInfoCollection GetOrphanedReplicatedVolumeImagesInfo();
        RecoveryPointInfo GetRecoveryPointDetails(string recoveryPointId);
        /// <summary>
        /// UpdateJobInfo takes a BackgroundJobInfo, and UpdateAgentInfo takes the same
        /// RemoteReplicatedAgentInfo that the metadata update calls take.
        /// </summary>
        void UpdateJobInfo(BackgroundJobInfo jobInfo);
        void UpdateAgentInfo(RemoteReplicatedAgentInfo agentInfo);

    }
}
