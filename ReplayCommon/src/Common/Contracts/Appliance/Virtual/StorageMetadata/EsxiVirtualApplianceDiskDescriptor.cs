/*
 * ESXi disk descriptor that adds the datastore id, as text, to the shared name, capacity, disk
 * group, state and target fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance.Provisioning;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageMetadata
{
    [DataContract(Name = "esxiVirtualApplianceDiskDescriptor", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EsxiVirtualApplianceDiskDescriptor : VirtualApplianceDiskDescriptorBase
    {
        [DataMember(Name = "dataStoreId")]
        public string DataStoreId { get; set; }
    }
}
