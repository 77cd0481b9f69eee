using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// A virtual machine of a Hyper-V host or cluster, as the host lists it.
    /// </summary>
    [DataContract(Name = "hyperVVirtualMachineSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVVirtualMachineSummary
    {
        [DataMember(Name = "id", Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Name = "virtualMachineId", Order = 2)]
        public Guid VirtualMachineId { get; set; }

        [DataMember(Name = "name", Order = 3)]
        public string Name { get; set; }

        /// <summary>The guest's host name, where the integration services report it.</summary>
        [DataMember(Name = "hostName", Order = 4)]
        public string HostName { get; set; }

        /// <summary>The host that runs the machine.</summary>
        [DataMember(Name = "ownerNode", Order = 5)]
        public string OwnerNode { get; set; }

        /// <summary>The folder of the machine's configuration on its host.</summary>
        [DataMember(Name = "fullPath", Order = 6)]
        public string FullPath { get; set; }

        [DataMember(Name = "resourceType", Order = 7)]
        public VirtualMachineResourceType ResourceType { get; set; }

        [DataMember(Name = "isPoweredOn", Order = 8)]
        public bool IsPoweredOn { get; set; }
    }
}
