using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.IO;
using System.Threading;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Rollback;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.Agents.Configuration;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Replication.Status;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Settings;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Repositories;

namespace Replay.Core.Contracts.Agents
{
    public interface IAgentClient
    {
        Uri Uri { get; }
        ITransferAgentClient GetTransferAgentClient();
        IDirectToTargetTransferAgentClient GetDirectToTargetTransferAgentClient();
        ICloudTransferAgentClient GetCloudTransferAgentClient();
        GetVssWritersResponse GetWriters(TimeSpan snapshotTimeout, CancellationToken cancellationToken);
        TakeSnapshotResponse TakeSnapshot( TimeSpan snapshotTimeout, TakeSnapshotRequest request, CancellationToken cancellationToken);
        TakeSnapshotResponse TakeSnapshotDirectToTarget( TimeSpan snapshotTimeout, TakeSnapshotRequest request, CancellationToken cancellationToken);
        TakeSnapshotResponse TakeCloudSnapshot( TimeSpan snapshotTimeout, TakeSnapshotRequest request, CancellationToken cancellationToken);
        void DeleteSnapshotDirectToTarget( Guid snapshotSetId, DeleteSnapshotRequest request, CancellationToken cancellationToken);
        void DeleteCloudSnapshot( Guid snapshotSetId, DeleteSnapshotRequest request, CancellationToken cancellationToken);
        void KeepSessionAlive();
        void KeepCloudTransferSessionAlive();
        void KeepSessionAliveDirectToTarget();
        void DeleteSnapshot(Guid snapshotSetId, TimeSpan deleteSnapshotTimeout, DeleteSnapshotRequest request, CancellationToken cancellationToken);
        Stream StreamVolumePhysicalDisks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken);
        Stream GetVolumeChangedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken);
        Stream GetVolumeChangedBlocksDirectToTarget(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken);
        Stream GetVolumeAllocatedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken);
        Stream GetVolumeAllocatedBlocksDirectToTarget(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken);
        void SetVolumeEnablement(Guid snapshotSetId, VolumeName volumeName, VolumeEnablement enablement, CancellationToken cancellationToken);
        void SetVolumeEnablementDirectToTarget( Guid snapshotSetId, VolumeName volumeName, VolumeEnablement enablement, CancellationToken cancellationToken);
        void DeleteChangeLogsAndMarkCleanDirectToTarget( Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken);
        void SetVolumeEnablement(VolumeName volumeName, VolumeEnablement enablement, CancellationToken cancellationToken);
        void DeleteChangeLogsAndMarkClean( Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken);
        void ConnectToO3EDevice(Guid snapshotSetId, O3EConnectionParameters connectionInfo);
        void ConnectToCloud(Guid snapshotSetId, CloudConnectionParameters connectionInfo);
        void StartDataTransfer(Guid snapshotSetId, string volumeName, O3EVolumeTransferParameters transferInfo);
        void StartDataTransfer(Guid snapshotSetId, string volumeName, CloudVolumeTransferParameters transferInfo);
        TransferProgressInfo GetDataTransferProgress(Guid snapshotSetId);
        TransferProgressInfo GetCloudDataTransferProgress(Guid snapshotSetId);
        IBitmap GetWrittenIndividualSnapshotBitmap(Guid transferSessionId, string volumeName);
        void DisableVolumeLogging(string volumeName, CancellationToken cancellationToken);
        void DeleteDriverChangeLogFile(string volumeName, string changeLogFile, CancellationToken cancellationToken);
        AgentSummaryMetadata GetClusterSummaryMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken);
        AgentMetadata GetCurrentMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken);
        AgentMetadata GetClusterMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken);
        AgentSummaryMetadata GetCurrentSummaryMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken);
        AgentFeatures GetAgentFeatures();
        AgentMetadata VerifyCredentials(MetadataCredentials metadataCredentials);
        Guid VerifyConnect(CancellationToken cancellationToken);
        Guid VerifyConnectWithOptionalAuthentication(bool useNtlm, CancellationToken cancellationToken);
        AgentPairingSettings GetPairingSettings();
        void RemovePairing();
        PartitionResponse PartitionDisks(PartitionRequest request);
        void DeterminateAutomaticallyAcquiringReplayEngineAddress();
        void CancelRollback();
        Stream GetLog();
        void RestartService();
        void RestartServiceHost();
        void ChangePort(AgentPortChangeRequest portChangeRequest);
        void StartDismountDatabases(RemountDatabases remountDatabases);
        void StartMountDatabases(RemountDatabases remountDatabases);
        void FixBootable(FixBootRequest fixBootRequest);
        void CancelExchangeServerCommand();
        void CancelAttachabilityCheck();
        void StartAttachabilityCheck();
    }
}
