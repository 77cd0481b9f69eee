using System.IO;
using System.Threading.Tasks;
using Replay.Agent.Contracts.HyperV.Transfer;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Agent.Client
{
    /// <summary>
    /// Transfer calls of the agent on a Hyper-V host when it writes a virtual machine's blocks straight to the target repository.
    /// </summary>
    public interface IHyperVTransferManagementDirectToTarget
    {
        void DeleteSnapshot(string arg0, DeleteSnapshotRequest arg1);
        Task StartDeleteChangeLogsAndMarkClean(string arg0, string arg1);
        Task<DriverMetadata> StartGetDriverMetadata(string arg0, string arg1, VolumeFilesCollection arg2);
        Task<Stream> StartGetVolumeChangedBlocks(string arg0, string arg1, VolumeFilesCollection arg2);
        Task StartSetDriverMetadata(string arg0, string arg1, DriverMetadata arg2);
        Task StartSetVolumeEnablement(string arg0, string arg1, VolumeEnablement arg2);
        Task<TakeSnapshotHyperVResponse> StartTakeSnapshot(TakeSnapshotHyperVRequest arg0);
    }
}
