/*
 * Combines the general agent client, the rollback steps and the agentless calls into a client for
 * one Hyper-V virtual machine. Most block and metadata calls name a snapshot set by Guid and a
 * volume by VolumeName, so the snapshot set id is what ties snapshot, read and cleanup calls
 * together. The block and metadata reads take a CancellationToken. Snapshots and transfer clients
 * come in plain, direct-to-target and cloud variants.
 */
using System;
using System.IO;
using System.Threading;
using Replay.Agent.Contracts.HyperV.Rollback;
using Replay.Agent.Contracts.HyperV.Transfer;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Common.Contracts.WmiApi;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.HyperV.Agents
{
    /// <summary>
    /// Client of a Hyper-V virtual machine protected agentlessly, through the agent of its host.
    /// </summary>
    public interface IHyperVVirtualMachineAgentClient : IAgentClient, IHyperVRollbackAgentClient, IAgentlessClient
    {
        AgentDescriptor AgentDescriptor { get; }

        /// <summary>
        /// Returns the allocated blocks as a Stream rather than as a collection.
        /// </summary>
        Stream GetVolumeAllocatedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken);

        /// <summary>
        /// Also takes the volume's files, which GetVolumeAllocatedBlocks does not. The
        /// direct-to-target variant below has the same parameters.
        /// </summary>
        Stream GetVolumeChangedBlocks(Guid snapshotSetId, VolumeName volumeName, VolumeFilesCollection volumeFiles, CancellationToken cancellationToken);

        VolumePhysicalDisksCollection GetVolumePhysicalDisks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken);

        void SetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, DriverMetadata driverMetadata, CancellationToken cancellationToken);

        void DeleteChangeLogsAndMarkClean(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken);

        /// <summary>
        /// Settable, unlike AgentDescriptor, so the parent cluster id can be assigned after the
        /// client is obtained.
        /// </summary>
        Guid ParentClusterId { get; set; }

        /// <summary>
        /// Each of the three transfer client getters takes the protected agent, one for each
        /// transfer variant.
        /// </summary>
        ITransferAgentClient GetTransferAgentClient(IProtectedAgent agent);

        IDirectToTargetTransferAgentClient GetDirectToTargetTransferAgentClient(IProtectedAgent agent);

        ICloudTransferAgentClient GetCloudTransferAgentClient(IProtectedAgent agent);

        void DeleteSnapshot(Guid snapshotSetId, DeleteSnapshotRequest request, CancellationToken cancellationToken);

        Stream GetVolumeChangedBlocksDirectToTarget(Guid snapshotSetId, VolumeName volumeName, VolumeFilesCollection volumeFiles, CancellationToken cancellationToken);

        HyperVVirtualMachineShutdownResponse Shutdown();

        void PowerOn();

        void ClearBitmaps(Guid snapshotSetId);

        /// <summary>
        /// The plain, direct-to-target and cloud snapshot calls share one signature. The timeout is
        /// a TimeSpan kept separate from the cancellation token.
        /// </summary>
        TakeSnapshotHyperVResponse TakeSnapshot(TimeSpan snapshotTimeout, TakeSnapshotHyperVRequest request, CancellationToken cancellationToken);

        TakeSnapshotHyperVResponse TakeSnapshotDirectToTarget(TimeSpan snapshotTimeout, TakeSnapshotHyperVRequest request, CancellationToken cancellationToken);

        TakeSnapshotHyperVResponse TakeCloudSnapshot(TimeSpan snapshotTimeout, TakeSnapshotHyperVRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// Takes the IAgent along with the volume, unlike the cluster and shared-folder variants,
        /// which take a request object instead.
        /// </summary>
        DriverMetadata GetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, IAgent agent, CancellationToken cancellationToken);

        DriverMetadata GetClusterDriverMetadata(Guid snapshotSetId, HyperVClusterMetadataRequest request, CancellationToken cancellationToken);

        DriverMetadata GetSharedFolderDriverMetadata(Guid snapshotSetId, HyperVSharedFolderMetadataRequest request, CancellationToken cancellationToken);

        DriverMetadata GetDriverMetadataDirectToTarget(Guid snapshotSetId, VolumeName volumeName, IAgent agent, CancellationToken cancellationToken);

        HyperVVirtualMachineStateMetadata GetVirtualMachineStateMetadata(CancellationToken cancellationToken);

        /// <summary>
        /// Returns a Guid, not a success flag.
        /// </summary>
        Guid VerifyConnectForCurrentAgentClient();

        void KeepSessionAlive(Guid snapshotSetId);

        bool IsAnyVssErrorDuringTransfer(Guid snapshotSetId);

        /// <summary>
        /// The flag carries whether the backup succeeded into the shadow copy deletion.
        /// </summary>
        void DeleteShadowCopy(Guid snapshotSetId, bool isBackupSucceeded);

        void CancelSnapshot();

        bool IsReadyToProtect();

        void ClearMetadata();

        /// <summary>
        /// Builds the WMI wrapper from the default credentials that are passed in.
        /// </summary>
        IWmiWrapper GetDefaultWmiWrapper(BaseCredentials defaultCredentials);

        /// <summary>
        /// Reports whether metadata is cached. ClearMetadata is the matching call to drop it.
        /// </summary>
        bool HasCachedMetadata();
    }
}
