using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Hypervisor
{
    [DataContract(Name = "HypervisorType", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Hypervisor")]
    public enum HypervisorType
    {
        [EnumMember]
        Unknown,

        [EnumMember]
        Esx,

        [EnumMember]
        ESXVCenter,

        [EnumMember]
        HyperVStandAlone,
    }
}
