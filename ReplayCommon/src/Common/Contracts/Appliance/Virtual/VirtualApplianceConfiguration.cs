/*
 * Holds what the appliance needs to reach its hypervisor: the account information and the storage
 * locations it may use. The constructor starts with an empty location list, but a deserialized
 * instance gets only what the data carries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Appliance.Virtual.HypervisorCredentials;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;

namespace Replay.Common.Contracts.Appliance.Virtual
{
    [DataContract(Name = "virtualApplianceConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualApplianceConfiguration
    {
        public VirtualApplianceConfiguration()
        {
            // Lets callers add locations without a null check on a newly built instance.
            StorageLocations = new VirtualApplianceStorageLocationsCollection();
        }

        [DataMember(Name = "accountInformation")]
        public HypervisorAccountInformation AccountInformation { get; set; }

        [DataMember(Name = "storageLocations")]
        public VirtualApplianceStorageLocationsCollection StorageLocations { get; set; }
    }
}
