using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageMetadata
{
    /// <summary>
    /// Which disks of the hypervisor's storage locations belong to the virtual appliance: those of its disk group, other
    /// than its operating system disk.
    /// </summary>
    [DataContract(Name = "virtualApplianceDisksInStorageLocationsRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualApplianceDisksInStorageLocationsRequest
    {
        [DataMember(Name = "storageLocations")]
        public VirtualApplianceStorageLocationsCollection StorageLocations { get; set; }

        [DataMember(Name = "diskGroupId")]
        public string DiskGroupId { get; set; }

        [DataMember(Name = "operatingSystemDiskCommonIdentifier")]
        public string OperatingSystemDiskCommonIdentifier { get; set; }
    }
}
