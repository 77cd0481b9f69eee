using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance.Provisioning;

namespace Replay.Common.Contracts.Appliance.Physical.Provisioning
{
    /// <summary>
    /// A volume the physical appliance made for itself: the RAID virtual disk it lies on and where it is mounted.
    /// </summary>
    [DataContract(Name = "physicalApplianceProvisioningVolume", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PhysicalApplianceProvisioningVolume : ProvisioningVolumeBase
    {
        [DataMember(Name = "storageVolumeId")]
        public string StorageVolumeId { get; set; }

        [DataMember(Name = "storageVolumeName")]
        public string StorageVolumeName { get; set; }

        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }

        [DataMember(Name = "controllerId")]
        public string ControllerId { get; set; }
    }
}
