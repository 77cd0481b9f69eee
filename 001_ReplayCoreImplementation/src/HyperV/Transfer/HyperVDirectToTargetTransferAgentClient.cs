/*
 * Routes transfer calls for a protected Hyper-V virtual machine to the DirectToTarget operations
 * of the shared HyperVVirtualMachineAgentClient instead of the ordinary ones. It reuses the parent
 * class's request building and VSS checks for snapshots, and overrides most other transfer
 * methods. It also forwards the members of IDirectToTargetTransferAgentClient unchanged. The
 * parent's cluster-node checks and VSS handling still run before and after each snapshot, because
 * TakeSnapshot goes through CreateHyperVRequest and ValidateSnapshotResponse.
 */
using System;
using System.IO;
using System.Threading;

using Replay.Agent.Contracts;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.Agents;
using Replay.Core.Implementation.HyperV.Agents;
using Replay.Core.Implementation.HyperV.SettingsConfiguration;


namespace Replay.Core.Implementation.HyperV.Transfer
{
    public class HyperVDirectToTargetTransferAgentClient : HyperVVirtualMachineTransferAgentClient, IDirectToTargetTransferAgentClient
    {
        /// <summary>
        /// The VM agent client is stored by the base class and reached here through
        /// VirtualMachineAgentClient.
        /// </summary>
        public HyperVDirectToTargetTransferAgentClient(HyperVVirtualMachineAgentClient virtualMachineAgentClient, IProtectedAgent agent) : base(virtualMachineAgentClient, agent)
        {}


        /// <summary>
        /// The order is the same as in the base TakeSnapshot. CreateHyperVRequest may throw
        /// HyperVClusterNodeNotProtectedException before the agent is contacted.
        /// ValidateSnapshotResponse may then rethrow a HyperVVssFailedException when the settings
        /// require VSS. Only the agent call itself differs.
        /// </summary>
        public override Agent.Contracts.Transfer.TakeSnapshotResponse TakeSnapshot(TimeSpan snapshotTimeout, 
            Agent.Contracts.Transfer.TakeSnapshotRequest request, CancellationToken cancellationToken)
        {
            var hyperVRequest = CreateHyperVRequest(request);

            var response = VirtualMachineAgentClient.TakeSnapshotDirectToTarget(snapshotTimeout, hyperVRequest, cancellationToken);

            ValidateSnapshotResponse(response);

            return response;
        }

        /// <summary>
        /// Only the snapshot set id, the request and the token are passed on; deleteSnapshotTimeout
        /// is not used here.
        /// </summary>
        public override void DeleteSnapshot(Guid snapshotSetId, TimeSpan deleteSnapshotTimeout, 
            Agent.Contracts.Transfer.DeleteSnapshotRequest request, CancellationToken cancellationToken)
        {
            VirtualMachineAgentClient.DeleteSnapshotDirectToTarget(snapshotSetId, request, cancellationToken);
        }

        /// <summary>
        /// The base parameterless overload throws NotSupportedException. This override makes the
        /// call valid for direct-to-target sessions, which need no snapshot set id.
        /// </summary>
        public override void KeepSessionAlive()
        {
            VirtualMachineAgentClient.KeepSessionAliveDirectToTarget();
        }

        public override VolumePhysicalDisksCollection GetVolumePhysicalDisks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return VirtualMachineAgentClient.GetVolumePhysicalDisksDirectToTarget(snapshotSetId, volumeName, cancellationToken);
        }

        /// <summary>
        /// Unlike the base override, IsClean is not cleared when IsRequiredNodeProtection is set.
        /// The agent's answer is returned as is, and Agent is passed along with the volume.
        /// </summary>
        public override DriverMetadata GetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return VirtualMachineAgentClient.GetDriverMetadataDirectToTarget(snapshotSetId, volumeName, Agent, cancellationToken);
        }

        public override void SetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, DriverMetadata driverMetadata, CancellationToken cancellationToken)
        {
            VirtualMachineAgentClient.SetDriverMetadataDirectToTarget(snapshotSetId, volumeName, driverMetadata, cancellationToken);
        }

        public override Stream GetVolumeChangedBlocks(Guid snapshotSetId, VolumeName volumeName, VolumeFilesCollection volumeFiles, CancellationToken cancellationToken)
        {
            return VirtualMachineAgentClient.GetVolumeChangedBlocksDirectToTarget(snapshotSetId, volumeName, volumeFiles, cancellationToken);
        }

        public override Stream GetVolumeAllocatedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return VirtualMachineAgentClient.GetVolumeAllocatedBlocksDirectToTarget(snapshotSetId, volumeName, cancellationToken); 
        }

        public override void SetVolumeEnablement(Guid snapshotSetId, VolumeName volumeName, VolumeEnablement enablement, CancellationToken cancellationToken)
        {
            VirtualMachineAgentClient.SetVolumeEnablementDirectToTarget(snapshotSetId, volumeName, enablement, cancellationToken);
        }

        /// <summary>
        /// Unlike the base override, this does not reset IsRequiredNodeProtection in the VM
        /// protection settings before clearing the change logs.
        /// </summary>
        public override void DeleteChangeLogsAndMarkClean(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            VirtualMachineAgentClient.DeleteChangeLogsAndMarkCleanDirectToTarget(snapshotSetId, volumeName, cancellationToken);
        }

        /// <summary>
        /// Checks which out of <paramref name="knownIncompatibleProducts"/> is actually present on machine
        /// </summary>
        public override IncompatibleProductCollection FindIncompatibleProducts(IncompatibleProductCollection knownIncompatibleProducts,
            CancellationToken cancellationToken)
        {
            return VirtualMachineAgentClient.FindIncompatibleProductsDirectToTarget(knownIncompatibleProducts, cancellationToken);
        }

        /// <summary>
        /// The members from here on come from IDirectToTargetTransferAgentClient. Each one hands
        /// its arguments to the agent client with no checks or changes.
        /// </summary>
        public void ConnectToO3EDevice(Guid snapshotSetId, Agent.Contracts.Transfer.O3EConnectionParameters connectionInfo)
        {
            VirtualMachineAgentClient.ConnectToO3EDevice(snapshotSetId, connectionInfo);
        }

        public void StartDataTransfer(Guid snapshotSetId, string volumeName, Agent.Contracts.Transfer.O3EVolumeTransferParameters transferInfo)
        {
            VirtualMachineAgentClient.StartDataTransfer(snapshotSetId, volumeName, transferInfo);
        }

        public Agent.Contracts.Transfer.TransferProgressInfo GetDataTransferProgress(Guid snapshotSetId)
        {
            return VirtualMachineAgentClient.GetDataTransferProgress(snapshotSetId);
        }

        /// <summary>
        /// This method takes a transfer session id rather than a snapshot set id, and the volume is
        /// given as a plain string.
        /// </summary>
        public Common.Containers.Contracts.Collections.IBitmap GetWrittenIndividualSnapshotBitmap(Guid transferSessionId, string volumeName)
        {
            return VirtualMachineAgentClient.GetWrittenIndividualSnapshotBitmap(transferSessionId, volumeName);
        }
    }
}
