using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// Reads a Hyper-V host (and, for a cluster, its nodes) and its virtual machines through WMI.
    /// </summary>
    public interface IHyperVWmiService
    {
        HyperVServerSummary GetWmiHyperVServerSummary(AgentDescriptor hyperVServerDescriptor);
    }
}
