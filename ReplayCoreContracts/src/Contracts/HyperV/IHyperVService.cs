using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Core.Contracts.HyperV
{
    /// <summary>
    /// Checks a Hyper-V host or cluster before it is added: the account, Hyper-V and (for a cluster) every node.
    /// </summary>
    public interface IHyperVService : Replay.ServiceHost.Contracts.Services.IConfigurableService<HyperVConfiguration>
    {
        void ValidateHyperVServer(HyperVCredential hyperVCredential);

        void ValidateHyperVCluster(HyperVCredential hyperVCredential);
    }
}
