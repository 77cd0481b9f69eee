using Replay.Agent.Contracts.HyperV.Pairing;
using Replay.Agent.Contracts.Pairing;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Pairing;

namespace Replay.Agent.Client
{
    /// <summary>
    /// Pairing calls of the agent on a Hyper-V host, which pairs each protected virtual machine with the Core.
    /// </summary>
    public interface IHyperVPairManagement
    {
        HyperVAgentPairingSettings GetPairingSettings();
        AgentPairingResult Pair(AgentPairingSettings arg0);
        void RemovePairing(GuidCollection arg0);
        AgentPairingResult ResetConnection();
    }
}
