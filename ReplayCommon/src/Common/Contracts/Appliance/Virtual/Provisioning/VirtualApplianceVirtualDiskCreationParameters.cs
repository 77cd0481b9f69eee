/*
 * Disk creation parameters for the appliance: the shared disk name and size, plus the id of the
 * appliance storage location that should hold the new virtual disk.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance;

namespace Replay.Common.Contracts.Appliance.Virtual.Provisioning
{
    [DataContract(Name = "virtualApplianceVirtualDiskCreationParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualApplianceVirtualDiskCreationParameters : VirtualDiskCreationParametersBase
    {
        [DataMember(Name = "storageLocationId")]
        public Guid StorageLocationId { get; set; }
    }
}
