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
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "virtualMachineId")]
        public Guid VirtualMachineId { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>The guest's host name, where the integration services report it.</summary>
        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        /// <summary>The host that runs the machine.</summary>
        [DataMember(Name = "ownerNode")]
        public string OwnerNode { get; set; }

        /// <summary>The folder of the machine's configuration on its host.</summary>
        [DataMember(Name = "fullPath")]
        public string FullPath { get; set; }

        [DataMember(Name = "resourceType")]
        public VirtualMachineResourceType ResourceType { get; set; }

        [DataMember(Name = "isPoweredOn")]
        public bool IsPoweredOn { get; set; }
    }
}
