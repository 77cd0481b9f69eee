/*
 * ESXi storage location that adds the datastore id, as a string, to the shared id, friendly name
 * and validity flag; equality still comes from the base, by friendly name only.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageLocations
{
    [DataContract(Name = "esxiApplianceStorageLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EsxiApplianceStorageLocation : VirtualApplianceStorageLocationBase
    {
        [DataMember(Name = "datastoreId")]
        public string DatastoreId { get; set; }
    }
}
