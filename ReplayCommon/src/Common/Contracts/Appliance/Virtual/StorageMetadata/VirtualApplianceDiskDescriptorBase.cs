/*
 * Base of the ESXi and Hyper-V disk descriptors, adding to ApplianceDiskDescriptorBase the
 * serialized name, capacity, disk group, state and target folder of a disk; its known types let
 * either subtype travel where the base is declared.
 */
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance.Provisioning;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageMetadata
{
    /// <summary>
    /// A disk of the virtual appliance on its hypervisor.
    /// </summary>
    [DataContract(Name = "virtualApplianceDiskDescriptorBase", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(EsxiVirtualApplianceDiskDescriptor))]
    [KnownType(typeof(HyperVVirtualApplianceDiskDescriptor))]
    public abstract class VirtualApplianceDiskDescriptorBase : ApplianceDiskDescriptorBase
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Unsigned, so it cannot be negative.
        /// </summary>
        [DataMember(Name = "capacity")]
        public ulong Capacity { get; set; }

        [DataMember(Name = "diskGroupId")]
        public string DiskGroupId { get; set; }

        /// <summary>
        /// Left unset, this reads Unknown, the first member, which has value zero.
        /// </summary>
        [DataMember(Name = "diskState")]
        public VirtualApplianceDiskState DiskState { get; set; }

        /// <summary>
        /// Paired with TargetFolder: the Hyper-V path constructor puts the parent of the disk's
        /// folder here and that folder's own name there.
        /// </summary>
        [DataMember(Name = "targetPath")]
        public string TargetPath { get; set; }

        [DataMember(Name = "targetFolder")]
        public string TargetFolder { get; set; }
    }
}
