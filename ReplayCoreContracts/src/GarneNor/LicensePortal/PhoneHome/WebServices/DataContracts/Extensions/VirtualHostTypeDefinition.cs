/*
 * Kind of virtual host reported for an agent or the Core, with explicit values 0 to 3.
 * ToVirtualHostTypeDefinition returns Unknown for any machine type it does not map.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions
{
    [DataContract(Name = "virtualHostTypeDefinition", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions")]
    public enum VirtualHostTypeDefinition
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        Aws = 1,

        [EnumMember]
        HyperV = 2,

        [EnumMember]
        VMware = 3
    }
}
