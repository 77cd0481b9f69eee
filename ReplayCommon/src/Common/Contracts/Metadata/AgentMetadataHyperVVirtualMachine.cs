using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.DeviceDrivers;
using Replay.Common.Contracts.Virtualization;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// Metadata of a Hyper-V virtual machine protected without an agent: what its host reports of it, and of its guest.
    /// </summary>
    [DataContract(Name = "agentMetadataHyperVVirtualMachine", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentMetadataHyperVVirtualMachine : AgentMetadataVirtualMachine
    {
        [DataMember(Name = "virtualMachineId")]
        public Guid VirtualMachineId { get; set; }

        /// <summary>
        /// 1 for a Legacy (BIOS) machine, 2 for a UEFI one, 0 when unknown.
        /// </summary>
        [DataMember(Name = "generation")]
        public int Generation { get; set; }

        [DataMember(Name = "secureBoot")]
        public bool SecureBoot { get; set; }

        [DataMember(Name = "devices")]
        public DevicesCollection Devices { get; set; }

        [DataMember(Name = "drivers")]
        public DriversCollection Drivers { get; set; }

        [DataMember(Name = "vhdSetsPaths")]
        public StringCollection VhdSetsPaths { get; set; }

        [DataMember(Name = "integrationServicesOk")]
        public bool IntegrationServicesOk { get; set; }

        [DataMember(Name = "osCaption")]
        public string OSCaption { get; set; }

        /// <summary>
        /// Whether the machine runs; log truncation is skipped for a machine that doesn't.
        /// </summary>
        [DataMember(Name = "machineState")]
        public HyperVVirtualMachineState MachineState { get; set; }

        [DataMember(Name = "isOperatingSystemSupported")]
        public bool IsOperatingSystemSupported { get; set; }
    }
}
