/*
 * Hyper-V virtual machine transfer client for cloud targets. It inherits the base VM transfer
 * client and redirects snapshot creation, snapshot deletion and session keep-alive to the
 * cloud-specific calls of the wrapped VirtualMachineAgentClient. It also adds cloud connection,
 * volume data transfer and progress calls, which forward their arguments unchanged.
 */
using System;
using System.Threading;
using Replay.Agent.Contracts.HyperV.Transfer;
using Replay.Agent.Contracts.Transfer;
using Replay.Core.Contracts.Agents;
using Replay.Core.Implementation.HyperV.Agents;

namespace Replay.Core.Implementation.HyperV.Transfer
{
    public class HyperVCloudTransferAgentClient : HyperVVirtualMachineTransferAgentClient, ICloudTransferAgentClient
    {
        public HyperVCloudTransferAgentClient(HyperVVirtualMachineAgentClient virtualMachineAgentClient,
            IProtectedAgent agent) : base(virtualMachineAgentClient, agent)
        {
        }

        /// <summary>
        /// Converts the generic request with the inherited CreateHyperVRequest, takes a cloud
        /// snapshot, and runs the inherited ValidateSnapshotResponse before returning the Hyper-V
        /// response as the generic type.
        /// </summary>
        public override TakeSnapshotResponse TakeSnapshot(TimeSpan snapshotTimeout, TakeSnapshotRequest request,
            CancellationToken cancellationToken)
        {
            TakeSnapshotHyperVRequest hypervRequest = CreateHyperVRequest(request);

            TakeSnapshotHyperVResponse hypervResponse =
                VirtualMachineAgentClient.TakeCloudSnapshot(snapshotTimeout, hypervRequest, cancellationToken);

            ValidateSnapshotResponse(hypervResponse);

            return hypervResponse;
        }

        public void ConnectToCloud(Guid snapshotSetId,
            CloudConnectionParameters connectionInfo)
        {
            VirtualMachineAgentClient.ConnectToCloud(snapshotSetId, connectionInfo);
        }

        public void StartDataTransfer(Guid snapshotSetId, string volumeName,
            CloudVolumeTransferParameters transferInfo)
        {
            VirtualMachineAgentClient.StartDataTransfer(snapshotSetId, volumeName, transferInfo);
        }

        public override void DeleteSnapshot(Guid snapshotSetId, TimeSpan deleteSnapshotTimeout,
            DeleteSnapshotRequest request,
            CancellationToken cancellationToken)
        {
            // deleteSnapshotTimeout is not passed on; the cloud deletion receives only the id, the
            // request and the token.
            VirtualMachineAgentClient.DeleteCloudSnapshot(snapshotSetId, request, cancellationToken);
        }

        public override void KeepSessionAlive()
        {
            VirtualMachineAgentClient.KeepCloudTransferSessionAlive();
        }

        public TransferProgressInfo GetDataTransferProgress(Guid snapshotSetId)
        {
            // Progress is looked up by snapshot set id, the same id that StartDataTransfer takes.
            return VirtualMachineAgentClient.GetCloudDataTransferProgress(snapshotSetId);
        }
    }
}
