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
        [DataMember(Name = "virtualMachineId", Order = 1)]
        public Guid VirtualMachineId { get; set; }

        /// <summary>
        /// 1 for a Legacy (BIOS) machine, 2 for a UEFI one, 0 when unknown.
        /// </summary>
        [DataMember(Name = "generation", Order = 2)]
        public int Generation { get; set; }

        [DataMember(Name = "secureBoot", Order = 3)]
        public bool SecureBoot { get; set; }

        [DataMember(Name = "devices", Order = 4)]
        public DevicesCollection Devices { get; set; }

        [DataMember(Name = "drivers", Order = 5)]
        public DriversCollection Drivers { get; set; }

        [DataMember(Name = "vhdSetsPaths", Order = 6)]
        public StringCollection VhdSetsPaths { get; set; }

        [DataMember(Name = "integrationServicesOk", Order = 7)]
        public bool IntegrationServicesOk { get; set; }

        [DataMember(Name = "osCaption", Order = 8)]
        public string OSCaption { get; set; }

        /// <summary>
        /// Whether the machine runs; log truncation is skipped for a machine that doesn't.
        /// </summary>
        [DataMember(Name = "machineState", Order = 9)]
        public HyperVVirtualMachineState MachineState { get; set; }

        [DataMember(Name = "isOperatingSystemSupported", Order = 10)]
        public bool IsOperatingSystemSupported { get; set; }
    }
}
