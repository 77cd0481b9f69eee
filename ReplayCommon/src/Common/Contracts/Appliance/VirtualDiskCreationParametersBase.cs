/*
 * Name and size of a virtual disk to create; the appliance variant extends it with a storage
 * location id. The size is unsigned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance
{
    [DataContract(Name = "virtualDiskCreationParametersBase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualDiskCreationParametersBase
    {
        [DataMember(Name = "diskName")]
        public string DiskName { get; set; }

        [DataMember(Name = "diskSize")]
        public ulong DiskSize { get; set; }
    }
}
