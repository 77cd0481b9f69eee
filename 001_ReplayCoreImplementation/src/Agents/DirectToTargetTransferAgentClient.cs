/*
 * Adapts a shared AgentClient to the IDirectToTargetTransferAgentClient contract for Direct to
 * Target mode. Every method forwards its arguments to one AgentClient call and returns the result
 * unchanged, keeping no state beyond the client reference. Most calls go to members with a
 * DirectToTarget suffix. Physical-disk streaming, record hashes, shadow copy files, the O3E
 * connection, transfer start, progress and the written-snapshot bitmap go to members without that
 * suffix. Compared with the cloud client, this one adds an O3E device connection and a per-session
 * bitmap query.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Http;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Implementation.Agents
{
    /// <summary>
    /// An implementation of <see cref="IDirectToTargetTransferAgentClient"/> for data transfer mode Direct to Target
    /// </summary>
    public class DirectToTargetTransferAgentClient : IDirectToTargetTransferAgentClient
    {
        /// <summary>
        /// The sole collaborator. The choice of member called on it is what gives each method its
        /// Direct to Target behaviour.
        /// </summary>
        private readonly AgentClient _agentClient;

        /// <summary>
        /// Stored as given without a check, so a null client surfaces only at the first forwarded
        /// call, as a NullReferenceException.
        /// </summary>
        public DirectToTargetTransferAgentClient(AgentClient agentClient)
        {
            _agentClient = agentClient;
        }

        /// <summary>
        /// Uses the Direct to Target snapshot call, and the timeout, request and token pass through
        /// untouched.
        /// </summary>
        public TakeSnapshotResponse TakeSnapshot(TimeSpan snapshotTimeout, TakeSnapshotRequest request, CancellationToken cancellationToken) {
            return _agentClient.TakeSnapshotDirectToTarget(snapshotTimeout, request, cancellationToken);
        }

        /// <summary>
        /// Sends the id, the request and the token to the Direct to Target delete.
        /// </summary>
        public void DeleteSnapshot(Guid snapshotSetId, TimeSpan deleteSnapshotTimeout, DeleteSnapshotRequest request, CancellationToken cancellationToken) {
            _agentClient.DeleteSnapshotDirectToTarget(snapshotSetId, request, cancellationToken);
        }

        public void KeepSessionAlive() {
            _agentClient.KeepSessionAliveDirectToTarget();
        }

        /// <summary>
        /// Unlike the other volume queries here, this one calls the member with no DirectToTarget
        /// suffix, the same member the cloud client calls.
        /// </summary>
        public Stream StreamVolumePhysicalDisks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken) {
            return _agentClient.StreamVolumePhysicalDisks(snapshotSetId, volumeName, cancellationToken);
        }

        public VolumePhysicalDisksCollection GetVolumePhysicalDisks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken) {
            return _agentClient.GetVolumePhysicalDisksDirectToTarget(snapshotSetId, volumeName, cancellationToken);
        }

        public DriverMetadata GetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken) {
            return _agentClient.GetDriverMetadataDirectToTarget(snapshotSetId, volumeName, cancellationToken);
        }

        public void SetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, DriverMetadata driverMetadata, CancellationToken cancellationToken) {
            _agentClient.SetDriverMetadataDirectToTarget(snapshotSetId, volumeName, driverMetadata, cancellationToken);
        }

        public Stream GetVolumeChangedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken) {
            return _agentClient.GetVolumeChangedBlocksDirectToTarget(snapshotSetId, volumeName, cancellationToken);
        }

        public Stream GetVolumeAllocatedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken) {
            return _agentClient.GetVolumeAllocatedBlocksDirectToTarget(snapshotSetId, volumeName, cancellationToken);
        }

        /// <summary>
        /// Also uses the unsuffixed AgentClient member. No cancellation token is taken, and the raw
        /// HTTP response goes back to the caller to read.
        /// </summary>
        public HttpResponseMessage GetRecordsHash(Guid snapshotSetId, VolumeName volumeName, Stream recordsOffsets) {
            return _agentClient.GetRecordsHash(snapshotSetId, volumeName, recordsOffsets);
        }

        public void SetVolumeEnablement(Guid snapshotSetId, VolumeName volumeName, VolumeEnablement enablement, CancellationToken cancellationToken) {
            _agentClient.SetVolumeEnablementDirectToTarget(snapshotSetId, volumeName, enablement, cancellationToken);
        }

        public void DeleteChangeLogsAndMarkClean(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken) {
            _agentClient.DeleteChangeLogsAndMarkCleanDirectToTarget(snapshotSetId, volumeName, cancellationToken);
        }

        public IncompatibleProductCollection FindIncompatibleProducts(IncompatibleProductCollection knownIncompatibleProducts, CancellationToken cancellationToken) {
            return _agentClient.FindIncompatibleProductsDirectToTarget(knownIncompatibleProducts, cancellationToken);
        }

        /// <summary>
        /// Counterpart of the cloud client's ConnectToCloud, carrying O3E connection parameters for
        /// this snapshot set.
        /// </summary>
        public void ConnectToO3EDevice(Guid snapshotSetId, O3EConnectionParameters connectionInfo) {
            _agentClient.ConnectToO3EDevice(snapshotSetId, connectionInfo);
        }

        /// <summary>
        /// Uses the same AgentClient method name as the cloud client's transfer start, but the
        /// third argument here is O3EVolumeTransferParameters, and volumeName stays a plain string.
        /// </summary>
        public void StartDataTransfer(Guid snapshotSetId, string volumeName, O3EVolumeTransferParameters transferInfo) {
            _agentClient.StartDataTransfer(snapshotSetId, volumeName, transferInfo);
        }

        /// <summary>
        /// Calls the unsuffixed progress member, whereas the cloud client calls its cloud-specific
        /// progress member.
        /// </summary>
        public TransferProgressInfo GetDataTransferProgress(Guid snapshotSetId) {
            return _agentClient.GetDataTransferProgress(snapshotSetId);
        }

        /// <summary>
        /// Keyed by a transfer session id rather than a snapshot set id, and the bitmap is returned
        /// exactly as the agent client built it.
        /// </summary>
        public IBitmap GetWrittenIndividualSnapshotBitmap(Guid transferSessionId, string volumeName) {
            return _agentClient.GetWrittenIndividualSnapshotBitmap(transferSessionId, volumeName);
        }

        /// <summary>
        /// The shadow copy file lookup shares the unsuffixed AgentClient member with the cloud
        /// client.
        /// </summary>
        public ShadowCopyFilesCollection GetShadowCopyFile(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken) {
            return _agentClient.GetShadowCopyFile(snapshotSetId, volumeName, cancellationToken);
        }
    }
}
