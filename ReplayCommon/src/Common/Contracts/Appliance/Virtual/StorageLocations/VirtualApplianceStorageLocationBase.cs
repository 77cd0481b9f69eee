using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageLocations
{
    /// <summary>
    /// A place on the hypervisor where the virtual appliance keeps its disks. Two locations are the same when
    /// they have the same friendly name.
    /// </summary>
    [DataContract(Name = "virtualApplianceStorageLocationBase", Namespace = "http://ralridor.com/management/api/2010/05")]
    [KnownType(typeof(EsxiApplianceStorageLocation))]
    [KnownType(typeof(HyperVApplianceStorageLocation))]
    public abstract class VirtualApplianceStorageLocationBase
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "friendlyName")]
        public string FriendlyName { get; set; }

        [DataMember(Name = "isValid")]
        public bool IsValid { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as VirtualApplianceStorageLocationBase;
            return other != null && string.Equals(FriendlyName, other.FriendlyName, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return FriendlyName == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(FriendlyName);
        }

        public override string ToString()
        {
            return FriendlyName;
        }
    }
}
