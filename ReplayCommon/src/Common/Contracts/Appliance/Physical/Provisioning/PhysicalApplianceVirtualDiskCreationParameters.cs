using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance.Physical.StorageObjects;

namespace Replay.Common.Contracts.Appliance.Physical.Provisioning
{
    /// <summary>
    /// A virtual disk to create on the appliance's RAID controller: where (controller, enclosure), at which RAID level,
    /// and how it is partitioned.
    /// </summary>
    [DataContract(Name = "physicalApplianceVirtualDiskCreationParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PhysicalApplianceVirtualDiskCreationParameters : VirtualDiskCreationParametersBase
    {
        [DataMember(Name = "controllerId")]
        public string ControllerId { get; set; }

        [DataMember(Name = "enclosureId")]
        public string EnclosureId { get; set; }

        [DataMember(Name = "raidType")]
        public RaidType RaidType { get; set; }

        [DataMember(Name = "partitionStyle")]
        public PartitionStyle PartitionStyle { get; set; }

        [DataMember(Name = "makePartitionActive")]
        public bool MakePartitionActive { get; set; }
    }
}
