/*
 * Lets transfer code drive one agent through ITransferAgentClient: taking and deleting a snapshot
 * set, reading a volume's physical disks, driver metadata and changed or allocated blocks,
 * changing volume state, and reading transfer progress. Arguments, results and exceptions pass
 * through untouched, and the wrapper holds no state beyond the client it was given, so timeouts,
 * cancellation and errors behave exactly as the agent client's do.
 */
using System;
using System.IO;
using System.Threading;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Transfer;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Implementation.Agents
{
    /// <summary>
    /// An implementation of <see cref="ITransferAgentClient"/> for the usual transfer mode, in which
    /// the Core pulls the data from the agent: each method forwards one call to the agent client.
    /// </summary>
    public class TransferAgentClient : ITransferAgentClient
    {
        /// <summary>
        /// Shared by every call; this wrapper neither null-checks nor disposes it, so its lifetime
        /// belongs to whoever passes it in.
        /// </summary>
        private readonly AgentClient _agentClient;

        public TransferAgentClient(AgentClient agentClient)
        {
            _agentClient = agentClient;
        }

        /// <summary>
        /// The timeout and token are passed on as given; this wrapper adds no waiting or retry of
        /// its own.
        /// </summary>
        public TakeSnapshotResponse TakeSnapshot(TimeSpan snapshotTimeout, TakeSnapshotRequest request, CancellationToken cancellationToken)
        {
            return _agentClient.TakeSnapshot(snapshotTimeout, request, cancellationToken);
        }

        public void DeleteSnapshot(Guid snapshotSetId, TimeSpan deleteSnapshotTimeout, DeleteSnapshotRequest request, CancellationToken cancellationToken)
        {
            _agentClient.DeleteSnapshot(snapshotSetId, deleteSnapshotTimeout, request, cancellationToken);
        }

        /// <summary>
        /// Takes no cancellation token, unlike most calls here.
        /// </summary>
        public void KeepSessionAlive()
        {
            _agentClient.KeepSessionAlive();
        }

        /// <summary>
        /// Returned streams are not read or closed here; the caller owns and disposes them.
        /// </summary>
        public Stream StreamVolumePhysicalDisks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return _agentClient.StreamVolumePhysicalDisks(snapshotSetId, volumeName, cancellationToken);
        }

        public VolumePhysicalDisksCollection GetVolumePhysicalDisks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return _agentClient.GetVolumePhysicalDisks(snapshotSetId, volumeName, cancellationToken);
        }

        public DriverMetadata GetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return _agentClient.GetDriverMetadata(snapshotSetId, volumeName, cancellationToken);
        }

        public void SetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, DriverMetadata driverMetadata, CancellationToken cancellationToken)
        {
            _agentClient.SetDriverMetadata(snapshotSetId, volumeName, driverMetadata, cancellationToken);
        }

        public Stream GetVolumeChangedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return _agentClient.GetVolumeChangedBlocks(snapshotSetId, volumeName, cancellationToken);
        }

        public Stream GetVolumeAllocatedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return _agentClient.GetVolumeAllocatedBlocks(snapshotSetId, volumeName, cancellationToken);
        }

        /// <summary>
        /// Each volume call names its target by snapshot set id and volume name together.
        /// </summary>
        public void SetVolumeEnablement(Guid snapshotSetId, VolumeName volumeName, VolumeEnablement enablement, CancellationToken cancellationToken)
        {
            _agentClient.SetVolumeEnablement(snapshotSetId, volumeName, enablement, cancellationToken);
        }

        public void DeleteChangeLogsAndMarkClean(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            _agentClient.DeleteChangeLogsAndMarkClean(snapshotSetId, volumeName, cancellationToken);
        }

        /// <summary>
        /// The known list goes to the agent as given and its answer comes back unchanged.
        /// </summary>
        public IncompatibleProductCollection FindIncompatibleProducts(IncompatibleProductCollection knownIncompatibleProducts, CancellationToken cancellationToken)
        {
            return _agentClient.FindIncompatibleProducts(knownIncompatibleProducts, cancellationToken);
        }

        /// <summary>
        /// No token here either; progress is looked up by the same snapshot set id the volume calls
        /// use.
        /// </summary>
        public TransferProgressInfo GetDataTransferProgress(Guid snapshotSetId)
        {
            return _agentClient.GetDataTransferProgress(snapshotSetId);
        }
    }
}
