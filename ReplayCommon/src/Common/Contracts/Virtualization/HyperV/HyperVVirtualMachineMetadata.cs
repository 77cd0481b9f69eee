/*
 * Serializable description of a Hyper-V virtual machine as its host reports it: identity and
 * resource type, names, version, generation and secure boot, memory, processors, network adapters,
 * disks as volumes, VHD Set paths, and flags for integration services, transfer encryption and an
 * export in progress.
 */
using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// What the agent on a Hyper-V host reports of one of its virtual machines (without looking inside the guest).
    /// </summary>
    [DataContract(Name = "hyperVVirtualMachineMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVVirtualMachineMetadata
    {
        [DataMember(Name = "virtualMachineId")]
        public Guid VirtualMachineId { get; set; }

        [DataMember(Name = "resourceType")]
        public VirtualMachineResourceType ResourceType { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "fullyQualifiedDomainName")]
        public string FullyQualifiedDomainName { get; set; }

        /// <summary>
        /// Like the other reference-typed members, this stays null until it is assigned.
        /// </summary>
        [DataMember(Name = "version")]
        public Version Version { get; set; }

        /// <summary>
        /// Defaults to Unknown, the enum's first member, when it is never set.
        /// </summary>
        [DataMember(Name = "generation")]
        public HyperVVirtualMachineGenerationType Generation { get; set; }

        [DataMember(Name = "secureBoot")]
        public bool SecureBoot { get; set; }

        [DataMember(Name = "physicalMemory")]
        public ulong PhysicalMemory { get; set; }

        /// <summary>
        /// Processors, adapters and devices are null unless assigned, so readers should check
        /// before iterating them.
        /// </summary>
        [DataMember(Name = "processors")]
        public ProcessorCollection Processors { get; set; }

        [DataMember(Name = "networkAdapters")]
        public NetworkAdapterCollection NetworkAdapters { get; set; }

        /// <summary>
        /// The virtual disks of the machine, as volumes (HyperVDeviceAsVolume).
        /// </summary>
        [DataMember(Name = "devices")]
        public VolumesCollection Devices { get; set; }

        /// <summary>
        /// VHD Set paths as strings, in the same collection type that the summary metadata uses.
        /// </summary>
        [DataMember(Name = "vhdSetsPaths")]
        public StringCollection VhdSetsPaths { get; set; }

        [DataMember(Name = "integrationServicesOk")]
        public bool IntegrationServicesOk { get; set; }

        [DataMember(Name = "isSupportingTransferEncryption")]
        public bool IsSupportingTransferEncryption { get; set; }

        /// <summary>
        /// Plain flag set by whoever builds the metadata; it is not computed from the other
        /// members.
        /// </summary>
        [DataMember(Name = "isExportInProgress")]
        public bool IsExportInProgress { get; set; }
    }
}
