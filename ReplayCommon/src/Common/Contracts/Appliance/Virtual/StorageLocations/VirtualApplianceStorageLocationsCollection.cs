/*
 * Serializable list of storage locations of either hypervisor kind, whose items round-trip as ESXi
 * or Hyper-V through the base's known types. The second constructor copies the given items into a
 * new list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageLocations
{
    [CollectionDataContract(Name = "virtualApplianceStorageLocationsCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualApplianceStorageLocationsCollection : List<VirtualApplianceStorageLocationBase>
    {
        public VirtualApplianceStorageLocationsCollection()
        {
        }

        public VirtualApplianceStorageLocationsCollection(IEnumerable<VirtualApplianceStorageLocationBase> items)
            : base(items)
        {
        }
    }
}
