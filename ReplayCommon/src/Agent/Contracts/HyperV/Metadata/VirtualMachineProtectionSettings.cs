using System;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.HyperV.Metadata
{
    /// <summary>
    /// Tells a Hyper-V host agent which Core agent protects one of its virtual machines.
    /// </summary>
    [DataContract(Namespace = "http://apprecovery.com/agent/api/2013/01")]
    public class VirtualMachineProtectionSettings
    {
        [DataMember]
        public Guid VirtualMachineId { get; set; }

        [DataMember]
        public Guid AgentId { get; set; }
    }
}
