/*
 * Declares the transfer calls that UnreachableAgentClient exposes through
 * HyperVTransferManagement. Most calls return a Task, so the caller gets the result by awaiting
 * it. The seven others return at once: cancel, clear bitmaps, delete shadow copy, virtual disk
 * paths, the VSS error check, keep-alive and the protected-files update. Block data comes back as
 * a Stream from the allocated-blocks and changed-blocks calls, while the metadata calls read and
 * write DriverMetadata.
 */
using System.IO;
using System.Threading.Tasks;
using Replay.Agent.Contracts.HyperV.Protection;
using Replay.Agent.Contracts.HyperV.Transfer;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Agent.Client
{
    /// <summary>
    /// Transfer calls of the agent on a Hyper-V host for its virtual machines (snapshot set ids and volume guid names as strings).
    /// </summary>
    public interface IHyperVTransferManagement
    {
        void CancelSnapshot(string arg0);
        void ClearBitmaps(string arg0);
        void DeleteShadowCopy(string arg0, string arg1);
        StringCollection GetVirtualDiskPaths(string arg0, string arg1);
        bool IsAnyVssErrorDuringTransfer(string arg0);
        void KeepSessionAlive(string arg0);
        Task StartDeleteChangeLogsAndMarkClean(string arg0, string arg1);
        Task StartDeleteSnapshot(string arg0, DeleteSnapshotRequest arg1);
        /// <summary>
        /// Takes and returns an IncompatibleProductCollection, whereas ITransferManagement takes an
        /// object for the same call.
        /// </summary>
        Task<IncompatibleProductCollection> StartFindIncompatibleProducts(IncompatibleProductCollection arg0);
        Task<DriverMetadata> StartGetClusterDriverMetadata(string arg0, HyperVClusterMetadataRequest arg1);
        /// <summary>
        /// Unlike ITransferManagement.StartGetDriverMetadata, this call also takes a
        /// VolumeFilesCollection, as does StartGetVolumeChangedBlocks below.
        /// </summary>
        Task<DriverMetadata> StartGetDriverMetadata(string arg0, string arg1, VolumeFilesCollection arg2);
        Task<ShadowCopyFilesCollection> StartGetShadowCopyFile(string arg0, string arg1);
        Task<DriverMetadata> StartGetSharedFolderDriverMetadata(string arg0, HyperVSharedFolderMetadataRequest arg1);
        Task<Stream> StartGetVolumeAllocatedBlocks(string arg0, string arg1);
        Task<Stream> StartGetVolumeChangedBlocks(string arg0, string arg1, VolumeFilesCollection arg2);
        Task<VolumePhysicalDisksCollection> StartGetVolumePhysicalDisks(string arg0, string arg1);
        Task StartSetDriverMetadata(string arg0, string arg1, DriverMetadata arg2);
        Task StartSetGlobalVolumeEnablement(string arg0, VolumeEnablement arg1);
        Task StartSetVolumeEnablement(string arg0, string arg1, VolumeEnablement arg2);
        Task<TakeSnapshotHyperVResponse> StartTakeSnapshot(TakeSnapshotHyperVRequest arg0);
        ProtectedVolumesCollection UpdateProtectedVolumeFiles(string arg0, VolumesProtectionRequest arg1);
    }
}
