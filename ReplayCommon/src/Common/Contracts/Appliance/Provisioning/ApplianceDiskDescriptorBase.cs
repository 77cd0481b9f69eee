/*
 * Data contract for a created disk, holding only its disk number; CreateVirtualDisk returns it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Provisioning
{
    [DataContract(Name = "applianceDiskDescriptorBase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ApplianceDiskDescriptorBase
    {
        [DataMember(Name = "diskNumber")]
        public uint DiskNumber { get; set; }
    }
}
