using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.Virtualization.HyperV.Protection
{
    /// <summary>
    /// What the host agent last told about a protected Hyper-V machine: its system, storage and state.
    /// Kept in the Core's metadata cache by <see cref="AgentId"/>.
    /// </summary>
    [DataContract(Name = "hyperVVirtualMachineStateMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVVirtualMachineStateMetadata
    {
        [DataMember(Name = "agentId")]
        public string AgentId { get; set; }

        [DataMember(Name = "osVersion")]
        public OperatingSystemFamily OSVersion { get; set; }

        [DataMember(Name = "osArchitecture")]
        public ProcessorArchitecture OSArchitecture { get; set; }

        [DataMember(Name = "osCaption")]
        public string OSCaption { get; set; }

        [DataMember(Name = "osPath")]
        public string OSPath { get; set; }

        /// <summary>
        /// The state of the machine as its host reports it (running, off, saved, ...).
        /// </summary>
        [DataMember(Name = "machineState")]
        public HyperVVirtualMachineState MachineState { get; set; }

        [DataMember(Name = "storageMetadata")]
        public HyperVVirtualMachineStorageMetadata StorageMetadata { get; set; }

        /// <summary>
        /// The generation of the machine (1 or 2) the caller asked the state for; set by the Core, not by the host agent.
        /// </summary>
        [DataMember(Name = "generation")]
        public int Generation { get; set; }
    }
}
