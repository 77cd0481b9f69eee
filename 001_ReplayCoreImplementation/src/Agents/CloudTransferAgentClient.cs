/*
 * Adapts a shared AgentClient to the ICloudTransferAgentClient contract used in Cloud transfer
 * mode. Each method forwards its arguments to one AgentClient call and returns that call's result
 * unchanged, and the class keeps no state of its own besides the client reference. Snapshot
 * creation, snapshot deletion, session keep-alive and progress go to AgentClient members specific
 * to the cloud path. Most volume queries, block streams and record hashes go to members with no
 * cloud-specific name.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Http;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Transfer;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Implementation.Agents
{
    /// <summary>
    /// An implementation of <see cref="ICloudTransferAgentClient"/> for data transfer mode Cloud.
    /// </summary>
    public class CloudTransferAgentClient : ICloudTransferAgentClient
    {
        /// <summary>
        /// The only collaborator, and every call below goes through it, so its connection state and
        /// its exceptions are exactly what callers of this class see.
        /// </summary>
        private readonly AgentClient _agentClient;

        /// <summary>
        /// The client is stored as given without a check, so a null one fails only at the first
        /// forwarded call, with a NullReferenceException.
        /// </summary>
        public CloudTransferAgentClient(AgentClient agentClient)
        {
            _agentClient = agentClient;
        }

        /// <summary>
        /// Hands the cloud connection parameters for this snapshot set to the agent, and any
        /// exception from the agent client propagates unchanged.
        /// </summary>
        public void ConnectToCloud(Guid snapshotSetId, CloudConnectionParameters connectionInfo)
        {
            _agentClient.ConnectToCloud(snapshotSetId, connectionInfo);
        }

        /// <summary>
        /// Here volumeName is a plain string, unlike the VolumeName type taken by the volume
        /// queries below.
        /// </summary>
        public void StartDataTransfer(Guid snapshotSetId, string volumeName, CloudVolumeTransferParameters transferInfo) {
            _agentClient.StartDataTransfer(snapshotSetId, volumeName, transferInfo);
        }

        /// <summary>
        /// Routed to the cloud-specific snapshot call rather than a shared one, and the response is
        /// returned exactly as the agent client produced it.
        /// </summary>
        public TakeSnapshotResponse TakeSnapshot(TimeSpan snapshotTimeout, TakeSnapshotRequest request, CancellationToken cancellationToken) {
            return _agentClient.TakeCloudSnapshot(snapshotTimeout, request, cancellationToken);
        }

        /// <summary>
        /// Forwards the id, the request and the token to the cloud-specific delete.
        /// </summary>
        public void DeleteSnapshot(Guid snapshotSetId, TimeSpan deleteSnapshotTimeout, DeleteSnapshotRequest request, CancellationToken cancellationToken) {
            _agentClient.DeleteCloudSnapshot(snapshotSetId, request, cancellationToken);
        }

        /// <summary>
        /// Refreshes the cloud transfer session through its own keep-alive member, and it takes no
        /// snapshot or volume id.
        /// </summary>
        public void KeepSessionAlive() {
            _agentClient.KeepCloudTransferSessionAlive();
        }

        /// <summary>
        /// The stream comes straight from the agent client, and this class keeps no reference to
        /// it, so reading and disposing it is left to the caller.
        /// </summary>
        public Stream StreamVolumePhysicalDisks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken) {
            return _agentClient.StreamVolumePhysicalDisks(snapshotSetId, volumeName, cancellationToken);
        }

        public VolumePhysicalDisksCollection GetVolumePhysicalDisks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken) {
            return _agentClient.GetVolumePhysicalDisks(snapshotSetId, volumeName, cancellationToken);
        }

        public DriverMetadata GetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken) {
            return _agentClient.GetDriverMetadata(snapshotSetId, volumeName, cancellationToken);
        }

        public void SetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, DriverMetadata driverMetadata, CancellationToken cancellationToken) {
            _agentClient.SetDriverMetadata(snapshotSetId, volumeName, driverMetadata, cancellationToken);
        }

        public Stream GetVolumeChangedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken) {
            return _agentClient.GetVolumeChangedBlocks(snapshotSetId, volumeName, cancellationToken);
        }

        public Stream GetVolumeAllocatedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken) {
            return _agentClient.GetVolumeAllocatedBlocks(snapshotSetId, volumeName, cancellationToken);
        }

        /// <summary>
        /// Takes no cancellation token: the offsets go out as a stream, and the raw HTTP response
        /// is handed back for the caller to read.
        /// </summary>
        public HttpResponseMessage GetRecordsHash(Guid snapshotSetId, VolumeName volumeName, Stream recordsOffsets) {
            return _agentClient.GetRecordsHash(snapshotSetId, volumeName, recordsOffsets);
        }

        public void SetVolumeEnablement(Guid snapshotSetId, VolumeName volumeName, VolumeEnablement enablement, CancellationToken cancellationToken) {
            _agentClient.SetVolumeEnablement(snapshotSetId, volumeName, enablement, cancellationToken);
        }

        public void DeleteChangeLogsAndMarkClean(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken) {
            _agentClient.DeleteChangeLogsAndMarkClean(snapshotSetId, volumeName, cancellationToken);
        }

        public IncompatibleProductCollection FindIncompatibleProducts(IncompatibleProductCollection knownIncompatibleProducts, CancellationToken cancellationToken) {
            return _agentClient.FindIncompatibleProducts(knownIncompatibleProducts, cancellationToken);
        }

        /// <summary>
        /// Uses the cloud-specific progress call, keyed only by the snapshot set id.
        /// </summary>
        public TransferProgressInfo GetDataTransferProgress(Guid snapshotSetId) {
            return _agentClient.GetCloudDataTransferProgress(snapshotSetId);
        }

        public ShadowCopyFilesCollection GetShadowCopyFile(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken) {
            return _agentClient.GetShadowCopyFile(snapshotSetId, volumeName, cancellationToken);
        }
    }
}
