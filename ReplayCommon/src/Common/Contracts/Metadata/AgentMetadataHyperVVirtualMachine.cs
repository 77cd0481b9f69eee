using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata
{
    [DataContract(Name = "agentMetadataHyperVVirtualMachine", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentMetadataHyperVVirtualMachine : AgentMetadataVirtualMachine
    {
        /// <summary>
        /// Whether the machine runs; log truncation is skipped for a machine that doesn't.
        /// </summary>
        [DataMember(Name = "machineState")]
        public HyperVVirtualMachineState MachineState { get; set; }
    }
}
