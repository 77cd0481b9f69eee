using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Pairing;

namespace Replay.Agent.Contracts.HyperV.Pairing
{
    /// <summary>
    /// The pairing settings the agent on a Hyper-V host keeps: one entry per virtual machine paired with a Core.
    /// </summary>
    [DataContract(Name = "hyperVAgentPairingSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVAgentPairingSettings
    {
        public HyperVAgentPairingSettings()
        {
            PairedAgentsSettings = new List<AgentPairingSettings>();
        }

        [DataMember(Name = "pairedAgentsSettings")]
        public List<AgentPairingSettings> PairedAgentsSettings { get; set; }
    }
}
