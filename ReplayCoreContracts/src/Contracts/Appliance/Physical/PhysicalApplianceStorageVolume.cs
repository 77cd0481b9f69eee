using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Appliance.Physical
{
    /// <summary>
    /// A volume of the physical appliance: its size, label, mount points, the RAID controller and enclosure it lies on,
    /// and whether the appliance made it (or it is one of the system's own).
    /// </summary>
    [DataContract(Name = "physicalApplianceStorageVolume", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class PhysicalApplianceStorageVolume
    {
        public PhysicalApplianceStorageVolume()
        {
            MountPoints = new List<string>();
        }

        [DataMember(Name = "size")]
        public ulong Size { get; set; }

        [DataMember(Name = "volumeName")]
        public string VolumeName { get; set; }

        [DataMember(Name = "isValid")]
        public bool IsValid { get; set; }

        [DataMember(Name = "mountPoints")]
        public List<string> MountPoints { get; set; }

        [DataMember(Name = "controllerId")]
        public string ControllerId { get; set; }

        [DataMember(Name = "controllerName")]
        public string ControllerName { get; set; }

        [DataMember(Name = "enclosureId")]
        public string EnclosureId { get; set; }

        [DataMember(Name = "enclosureName")]
        public string EnclosureName { get; set; }
    }
}
