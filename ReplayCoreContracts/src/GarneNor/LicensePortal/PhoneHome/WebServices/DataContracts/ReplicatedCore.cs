/*
 * Core an agent is replicated from, sent as AgentPhoneHomeData.ReplicatedFrom next to its
 * IsReplicated flag. It carries that Core's id, its name and its last status as text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts
{
    [DataContract(Name = "ReplicatedCore", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts")]
    public class ReplicatedCore
    {
        [DataMember]
        public Guid Guid { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string LastStatus { get; set; }
    }
}
