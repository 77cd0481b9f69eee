/*
 * Serializable list of appliance storage volumes. The second constructor copies the given items
 * into a new list, so later changes to the source do not reach it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual
{
    [CollectionDataContract(Name = "virtualApplianceStorageVolumeCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualApplianceStorageVolumeCollection : List<VirtualApplianceStorageVolume>
    {
        public VirtualApplianceStorageVolumeCollection()
        {
        }

        public VirtualApplianceStorageVolumeCollection(IEnumerable<VirtualApplianceStorageVolume> items)
            : base(items)
        {
        }
    }
}
