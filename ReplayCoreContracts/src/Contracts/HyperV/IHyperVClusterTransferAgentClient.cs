using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// Transfers the shared volumes of a Hyper-V cluster, each through a node that can read it.
    /// </summary>
    public interface IHyperVClusterTransferAgentClient : IHyperVTransferAgentClient, Replay.Core.Contracts.Agents.ITransferAgentClient
    {
        void UpdateProtectedFiles(VolumeNameCollection volumeNames);

        void KeepSessionAlive();

        string GetReaderHost(VolumeName volumeName);
    }
}
