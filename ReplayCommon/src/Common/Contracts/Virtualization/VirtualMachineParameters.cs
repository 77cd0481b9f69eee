using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Hardware of a virtual machine to create or update.
    /// </summary>
    [DataContract(Name = "virtualMachineParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualMachineParameters
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int ProcessorCount { get; set; }

        [DataMember]
        public long MemorySizeInMegabytes { get; set; }

        [DataMember]
        public ulong RamMegabytes { get; set; }

        [DataMember]
        public uint CoresPerProcessor { get; set; }

        [DataMember]
        public ProcessorArchitecture OperatingSystemArchitecture { get; set; }

        [DataMember]
        public OperatingSystemFamily OperatingSystemFamily { get; set; }

        /// <summary>
        /// The operating system version the export request names (a guest OS identifier of the target hypervisor).
        /// </summary>
        [DataMember]
        public string OSVersion { get; set; }

        [DataMember]
        public BiosType SystemBiosType { get; set; }

        [DataMember]
        public bool SecureBootEnabled { get; set; }

        /// <summary>
        /// The storage bus of the boot disk; the exported machine's boot controller gets that type.
        /// </summary>
        [DataMember]
        public StorageBusType BusType { get; set; }

        /// <summary>
        /// The disk numbers of the source machine on each storage bus type.
        /// </summary>
        [DataMember]
        public IDictionary<StorageBusType, IList<uint>> DisksToStorageControllerMapping { get; set; }

        [DataMember]
        public ushort EthernetAdapterCount { get; set; }

        /// <summary>
        /// Hyper-V networks to connect the machine's adapters to (Hyper-V targets only).
        /// </summary>
        [DataMember]
        public VirtualNetworksCollection VirtualNetworks { get; set; }

        /// <summary>
        /// Whether the source machine ran Hyper-V itself, so the target must expose virtualization extensions.
        /// </summary>
        [DataMember]
        public bool ExtendedHypervisorNeeded { get; set; }
    }
}
