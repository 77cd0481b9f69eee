using System.Threading.Tasks;
using Replay.Agent.Contracts.HyperV.Metadata;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;

namespace Replay.Agent.Client
{
    /// <summary>
    /// Metadata calls of the agent on a Hyper-V host about the host (or its cluster) itself.
    /// </summary>
    public interface IHyperVServerMetadataManagement
    {
        AgentMetadata GetClusterMetadata(MetadataCredentials arg0);
        HyperVServerSummary GetServerMetadata(MetadataCredentials arg0);
        Task<HyperVSharedVhdxCollection> StartGetSharedVirtualDisks();
        Task StartSetVirtualMachineProtectionSettings(VirtualMachineProtectionSettingsCollection arg0);
    }
}
