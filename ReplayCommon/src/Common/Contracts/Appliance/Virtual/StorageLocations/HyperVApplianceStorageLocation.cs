/*
 * Hyper-V storage location that adds a folder path to the shared id, friendly name and validity
 * flag; equality still comes from the base, by friendly name only.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageLocations
{
    [DataContract(Name = "hyperVApplianceStorageLocation", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVApplianceStorageLocation : VirtualApplianceStorageLocationBase
    {
        [DataMember(Name = "folderPath")]
        public string FolderPath { get; set; }
    }
}
