using System;
using System.Collections.Generic;
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.Replication.Pairing;
using Replay.Core.Contracts.Replication.SeedDrive;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Contracts.Replication
{
    /// <summary>
    /// What one Core asks of another Core it replicates with (over the other Core's REST API with the client
    /// certificate of the pairing): pairing, the replicated machines, the jobs and volume image sessions that carry
    /// recovery points, and the files a replica needs. Ids and flags travel as strings, as in the API's addresses.
    /// </summary>
    public interface IReplicationCommunication
    {
        RemoteCoreSummaryInfo RequestPairing(ReplicationPairingRequest pairingRequest);

        RemoteCoreSummaryInfo DemandPairing(ReplicationPairingDemand pairingDemand);

        /// <summary>
        /// Drops the connection kept to the other Core, so the next call connects anew (with the pairing's certificate).
        /// </summary>
        void ResetConnection();

        void DeletePairing(string deleteRecoveryPoints);

        ReplicationPairingStatus SyncPairingStatus(MasterCorePairingStatus info);

        RemoteCoreSummaryInfo VerifyReplicationCorePairingAbility(string isDemand, RemoteCoreSummaryInfo coreInfo);

        RemoteCoreSummaryInfo GetCoreSummaryInfo();

        Guid GetCoreId(string byDescriptor);

        RemoteCoreSummaryInfoCollection GetRemoteMasterCoresForDemand();

        void AddAgentsByRequest(AddAgentsRequest addAgentsRequest);

        void AddAgentsByDemand(AddAgentsDemand addAgentsDemand);

        void VerifyAddAgentsByRequest(AddAgentsRequest addAgentsRequest);

        void VerifyAddAgentsByDemand(AddAgentsDemand addAgentsDemand);

        List<ReplicatedAgentInfo> GetReplicatedAgents();

        void DeleteAgent(string agentId);

        void VerifyReplicationAbility(string agentId);

        RepositoryInfoCollection GetRepositories();

        ulong GetRepositoryFreeSpaceForAgent(string agentId);

        AgentRepositoryRelationshipCollection GetAgentRepositoryRelationshipsByCoreInfo(RemoteCoreSummaryInfo coreInfo);

        AgentRepositoryRelationshipCollection GetAgentRepositoryRelationshipsByDemandByCoreInfo(RemoteCoreSummaryInfo coreInfo);

        RecoveryPointSummaryInfoCollection GetAgentRecoveryPoints(string agentId);

        int GetAgentRecoveryPointsCount(string agentId);

        RecoveryPointSummaryInfoCollection SelectRangeAgentRecoveryPoints(string agentId, string skipCount, string maxCount);

        RemoteAgentRecoveryPointsInfoCollection GetReplicatedAgentsRecoveryPointsInfo();

        SummaryReplicatedVolumeImageInfoCollection GetBasicReplicatedVolumeImagesInfo53X(string agentId);

        SummaryReplicatedVolumeImageInfoCollection GetBasicReplicatedVolumeImagesInfo54X(string agentId);

        SummaryReplicatedVolumeImageInfoCollection GetOrphanedReplicatedVolumeImagesInfo54X(string agentId);

        ConsumedSeedDrivesCollection GetConsumedSeedDrives(string agentId);

        Guid StartRemoteReplicationJob(RemoteReplicationJobRequest remoteReplicationJobRequest);

        BackgroundJobInfo SyncRemoteReplicationJob(RemoteSyncReplicationJobRequest requestSync);

        void StartTransferJob(string agentId, string jobId);

        void StartRollupJob(string agentId, StartRemoteRollupRequest request);

        /// <summary>
        /// The deletion as Cores before the orphaned-image handling ask for it.
        /// </summary>
        void StartVolumeImagesDeletionJobOld(string agentId, StartRemoteVolumeImagesDeletionRequest request);

        void StartVolumeImagesDeletionJob(string agentId, StartRemoteVolumeImagesDeletionRequest request);

        void StartMetadataUpdateJob(string agentId, StartMetadataUpdateRequest request);

        /// <summary>
        /// Starts a session that receives one volume image; the request is the session request of the sending Core.
        /// </summary>
        Guid StartNewVolumeImageReplicationSession<TRequest>(TRequest request) where TRequest : class;

        /// <summary>
        /// Starts a session that receives one volume image directly between O3E repositories.
        /// </summary>
        Guid StartNewO3EDirectVolumeImageReplicationSession<TRequest>(TRequest request) where TRequest : class;

        void EndVolumeImageReplicationSession(string agentId, string jobId, string sessionId, string commit);

        void StartEndingVolumeImageReplicationSession(string agentId, string jobId, string sessionId, string commit);

        PokeVolumeImageCommittingProcessStatus PokeVolumeImageCommittingProcess(string agentId, string jobId, string sessionId);

        O3ERemoteConnectionDescription GetRemoteAgentRepositoryConnectionDescription(string agentId, string jobId, string sessionId);

        O3ERemoteSnapshotFileInfo GetRemoteSnapshotFileInfo(string agentId, string jobId, string sessionId);

        void SendSnapshotFileScid(string agentId, string jobId, string sessionId, RemoteSnapshotFileScidInfo scidInfo);

        ExchangeServerVersions GetExchangeVersions();

        FileInformation GetFileInfoForExchangeDll(string fileName, ExchangeServerVersion exchangeServerVersion);

        FileReceiveResponse StartNewUploadSession(FileReceiveRequest fileUploadRequest);

        void EndUploadFile(string uploadSessionId);

        void CancelUploadFile(string uploadSessionId);
    }
}
