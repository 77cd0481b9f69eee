/*
 * Pairs an agent pairing result with the agent client certificate thumbprint.
 */
using Replay.Agent.Contracts.Pairing;

namespace Replay.Core.Implementation.Agents
{
    public class AgentPairingResponse
    {
        public AgentPairingResult AgentPairingResult { get; set; }

        public string AgentClientCertificateThumbprint { get; set; }
    }
}
