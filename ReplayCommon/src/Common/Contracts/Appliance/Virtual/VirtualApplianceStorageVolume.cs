/*
 * One storage volume seen by the appliance: its size, name, validity flag and mount points. The
 * constructor starts with an empty mount point list so callers can add paths at once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual
{
    [DataContract(Name = "virtualApplianceStorageVolume", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualApplianceStorageVolume
    {
        public VirtualApplianceStorageVolume()
        {
            // A volume may have no mount points, and then this list is empty rather than null.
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
    }
}
