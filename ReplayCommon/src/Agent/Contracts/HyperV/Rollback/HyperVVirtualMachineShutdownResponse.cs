using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization;

namespace Replay.Agent.Contracts.HyperV.Rollback
{
    /// <summary>
    /// The answer of a Hyper-V host agent to shutting a virtual machine down: the power state the
    /// machine had before, so that it can be brought back to it.
    /// </summary>
    [DataContract(Namespace = "http://apprecovery.com/agent/api/2013/01")]
    public class HyperVVirtualMachineShutdownResponse
    {
        [DataMember]
        public VirtualMachinePowerState InitialPowerState { get; set; }
    }
}
