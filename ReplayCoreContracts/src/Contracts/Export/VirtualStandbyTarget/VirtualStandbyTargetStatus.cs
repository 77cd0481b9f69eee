/*
 * The state of one agent's standby target: how its hypervisor answers and what is known of the
 * machine.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Export.VirtualStandbyTarget
{
    [DataContract(Name = "virtualStandbyTargetStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualStandbyTargetStatus
    {
        [DataMember(Name = "agentId")]
        public Guid AgentId { get; set; }

        /// <summary>
        /// An unset status reads as Unknown, which is value 0.
        /// </summary>
        [DataMember(Name = "hypervisorStatus")]
        public HypervisorStatus HypervisorStatus { get; set; }

        /// <summary>
        /// An unset status reads as None, which is value 0, and not Unknown.
        /// </summary>
        [DataMember(Name = "virtualMachineStatus")]
        public VirtualMachineStatus VirtualMachineStatus { get; set; }
    }
}
