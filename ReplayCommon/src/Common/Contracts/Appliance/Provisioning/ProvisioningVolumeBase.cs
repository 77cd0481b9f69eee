/*
 * Data contract base for a provisioned volume, holding its mount point; the physical and virtual
 * provisioning volume classes derive from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Provisioning
{
    [DataContract(Name = "provisioningVolumeBase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ProvisioningVolumeBase
    {
        [DataMember(Name = "mountPoint")]
        public string MountPoint { get; set; }
    }
}
