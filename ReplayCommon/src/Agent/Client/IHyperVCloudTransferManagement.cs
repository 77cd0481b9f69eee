using System.Threading.Tasks;
using Replay.Agent.Contracts.HyperV.Transfer;
using Replay.Agent.Contracts.Transfer;

namespace Replay.Agent.Client
{
    /// <summary>
    /// Transfer calls of the agent on a Hyper-V host when it sends a virtual machine's volumes to cloud storage.
    /// </summary>
    public interface IHyperVCloudTransferManagement
    {
        void ConnectToCloud(string arg0, CloudConnectionParameters arg1);
        TransferProgressInfo GetDataTransferProgress(string arg0);
        void KeepSessionAlive();
        Task StartDataTransfer(string arg0, string arg1, CloudVolumeTransferParameters arg2);
        Task StartDeleteSnapshot(string arg0, DeleteSnapshotRequest arg1);
        Task<TakeSnapshotHyperVResponse> StartTakeSnapshot(TakeSnapshotHyperVRequest arg0);
    }
}
