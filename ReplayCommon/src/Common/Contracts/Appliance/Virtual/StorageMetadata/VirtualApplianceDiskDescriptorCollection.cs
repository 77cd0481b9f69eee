/*
 * Serializable list of appliance disk descriptors, whose items round-trip as their ESXi or Hyper-V
 * subtypes through the base's known types. The second constructor copies the given items into a
 * new list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance.Provisioning;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageMetadata
{
    [CollectionDataContract(Name = "virtualApplianceDiskDescriptorCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualApplianceDiskDescriptorCollection : List<VirtualApplianceDiskDescriptorBase>
    {
        public VirtualApplianceDiskDescriptorCollection()
        {
        }

        public VirtualApplianceDiskDescriptorCollection(IEnumerable<VirtualApplianceDiskDescriptorBase> items)
            : base(items)
        {
        }
    }
}
