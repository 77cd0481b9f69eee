/*
 * Data contract for a volume the virtual appliance provisioned; it adds a virtual disk name to the
 * mount point inherited from ProvisioningVolumeBase.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance.Provisioning;

namespace Replay.Common.Contracts.Appliance.Virtual.Provisioning
{
    [DataContract(Name = "virtualApplianceProvisioningVolume", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualApplianceProvisioningVolume : ProvisioningVolumeBase
    {
        [DataMember(Name = "virtualDiskName")]
        public string VirtualDiskName { get; set; }
    }
}
