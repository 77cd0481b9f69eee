/*
 * One replicated agent as seen on a remote slave core, linked back to its IRemoteSlaveCore. The
 * calls that open, feed and end a volume image session take an ICoreReplicationClient, which
 * IRemoteSlaveCore.GetCoreReplicationClient returns. Negotiation returns an HttpResponseMessage,
 * and transferred block maps come back as IBitmap instead of being written to a stream. It starts
 * rollup, deletion, metadata update and transfer with a jobId, and it pauses, resumes, queues,
 * checks and deletes replication of the agent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Http;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts;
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
using Replay.Core.Implementation.Replication;

namespace Replay.Core.Implementation
{
    public interface IRemoteReplicatedSlaveAgent
    {
        Guid CoreId { get; }
        Guid Id { get; }
        string DisplayName { get; set; }
        IRemoteSlaveCore RemoteSlaveCore { get; }
        ReplicationPairingState PairingState { get; }
        /// <summary>
        /// IsRemoteReplicatedAgentPaused and IsReplicationPaused are separate flags.
        /// </summary>
        bool IsRemoteReplicatedAgentPaused { get; }
        RemoteCoreAgentInfoStatus AgentInfoAndStatus { get; }
        bool IsReplicationPaused { get; }
        /// <summary>
        /// Variants suffixed 53X and 54X return the same element type, and the orphaned list has
        /// only a 54X variant.
        /// </summary>
        IEnumerable<SummaryReplicatedVolumeImageInfo> GetBasicReplicatedVolumeImagesInfo53X();
        IEnumerable<SummaryReplicatedVolumeImageInfo> GetBasicReplicatedVolumeImagesInfo54X();
        IEnumerable<SummaryReplicatedVolumeImageInfo> GetOrphanedReplicatedVolumeImagesInfo54X();
        void StartRollup(IEnumerable<RollupGranularityCell> granularityCells, Guid jobId);
        /// <summary>
        /// StartVolumeImagesDeletionOld and StartVolumeImagesDeletion have the same parameters.
        /// </summary>
        void StartVolumeImagesDeletionOld(IEnumerable<string> volumeImagesToDelete, Guid jobId);
        void StartVolumeImagesDeletion(IEnumerable<string> volumeImagesToDelete, Guid jobId);
        void StartMetadataUpdate(IEnumerable<ReplicatedVolumeImageMetadataInfo> replicatedVolumeImageMetadata, Guid jobId);
        void StartVolumeImagesTransfer(Guid jobId);
        Guid StartNewVolumeImageReplicationSession(ICoreReplicationClient coreReplicationClient, StartVolumeImageReplicationSessionRequest request);
        Guid StartNewO3EDirectVolumeImageReplicationSession(ICoreReplicationClient coreReplicationClient, StartO3EDirectVolumeImageReplicationSessionRequest request);
        /// <summary>
        /// Unlike the master-side overload, which fills a response stream, this returns an
        /// HttpResponseMessage. It also takes an ISpeedLimiter and a CancellationToken, as
        /// TransferMissingRecords does.
        /// </summary>
        HttpResponseMessage NegotiateMissingRecords(ICoreReplicationClient coreReplicationClient, Guid jobId, Guid sessionId, Stream data, ISpeedLimiter speedLimiter, CancellationToken cancellationToken);
        /// <summary>
        /// Takes only the master's request stream and a CancellationToken, not a speed limiter, and
        /// returns the response as an HttpResponseMessage.
        /// </summary>
        HttpResponseMessage O3EDirectNegotiateData(ICoreReplicationClient coreReplicationClient, Guid jobId, Guid sessionId, Stream requestFromMaster, CancellationToken cancellationToken);
        void TransferMissingRecords(ICoreReplicationClient coreReplicationClient, Guid jobId, Guid sessionId, Stream data, ISpeedLimiter speedLimiter, CancellationToken cancellationToken);
        /// <summary>
        /// Both block queries return an IBitmap and accept a CancellationToken. One is keyed by
        /// session, the other by agent, volume driver and epoch.
        /// </summary>
        IBitmap GetVolumeImageTransferredBlocks(Guid sessionId, CancellationToken cancellationToken);
        IBitmap GetTransferredBlocksForParticularVolumeImage(Guid agentId, Guid volumeDriverId, uint epoch, CancellationToken cancellationToken);
        void EndVolumeImageReplicationSession(ICoreReplicationClient coreReplicationClient, Guid jobId, Guid sessionId, bool commit);
        void StartEndingVolumeImageReplicationSession(ICoreReplicationClient coreReplicationClient, Guid jobId, Guid sessionId, bool commit);
        bool PokeVolumeImageCommittingProcess(Guid jobId, Guid sessionId);
        /// <summary>
        /// Takes the core's pairing state together with the agent's info and status in one call.
        /// </summary>
        void UpdatePairingStateAndInfo(ReplicationPairingState corePairingState, RemoteCoreAgentInfoStatus agent);
        int RecoveryPointsCount();
        void Delete();
        void PauseReplication(bool cancelRunningJobs);
        void ResumeReplication();
        /// <summary>
        /// The parameter is named as a UTC creation timestamp.
        /// </summary>
        void SetLatestReplicatedRecoveryPoint(DateTime utcCreatedTimestamp);
        Guid StartRemoteReplicationJob(RemoteReplicationJobRequest remoteReplicationJobRequest);
        BackgroundJobInfo SyncRemoteReplicationJob(RemoteSyncReplicationJobRequest requestSync);
        /// <summary>
        /// This is the slave-side counterpart of the master agent's
        /// GetRepositoryConnectionDescription, with the same job and session ids.
        /// </summary>
        O3ERemoteConnectionDescription GetRemoteAgentRepositoryConnectionDescription(Guid jobId, Guid sessionId);
        /// <summary>
        /// Sends the individual bitmap as an IBitmap with a CancellationToken, where the
        /// master-side SetSnapshotIndividualBitmap takes a Stream.
        /// </summary>
        void SendSnapshotIndividualBitmap(Guid jobId, Guid sessionId, IBitmap individualBitmap, CancellationToken cancellationToken);
        void SendRemoteSnapshotFileScid(Guid jobId, Guid sessionId, ulong scid);
        O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo(Guid jobId, Guid sessionId);
        RecoveryPointSummaryInfoCollection GetRecoveryPoints();
        /// <summary>
        /// Pages by a skip count and a maximum count, with RecoveryPointsCount giving the total.
        /// </summary>
        RecoveryPointSummaryInfoCollection SelectRangeRecoveryPoints(int skipCount, int maxCount);
        /// <summary>
        /// The two availability checks, one named for the cache and one for the current state,
        /// parallel the useCachedStatus flag of IRemoteSlaveCore.IsReplicationAvailable.
        /// </summary>
        bool ReplicationAvailabilityFromCache();
        bool CurrentReplicationAvailability();
        /// <summary>
        /// forceRefresh is required here, while IRemoteSlaveCore.GetInfo makes it optional.
        /// </summary>
        RemoteCoreAgentInfo GetInfo(bool forceRefresh);
        RemoteCoreAgentInfoSummary GetSummaryInfo();
        /// <summary>
        /// Queuing and verifying take the same parameters, and forcedVolumeImageIds defaults to
        /// null, so callers can omit it.
        /// </summary>
        void AddToReplicationQueue(bool isForced, bool forceFixOrphans, IEnumerable<string> forcedVolumeImageIds = null);
        void VerifyReplicationAvailability(bool isForced, bool forceFixOrphans, IEnumerable<string> forcedVolumeImageIds = null);

    }
}
