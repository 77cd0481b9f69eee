/*
 * Product of a licence key, as read by LicenseKey.ProductType. Members have no explicit numbers,
 * so Undefined is 0 and Unknown is 1. Inserting a member shifts the numbers of every member after
 * it, though the wire carries names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts
{
    [DataContract(Name = "ProductType", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts")]
    public enum ProductType
    {
        [EnumMember]
        Undefined,

        [EnumMember]
        Unknown,

        [EnumMember]
        Standard,

        [EnumMember]
        Essentials,

        [EnumMember]
        EssentialsPlus,

        [EnumMember]
        EnterpriseHostBased,

        [EnumMember]
        EnterpriseContinuous,

        [EnumMember]
        VirtualAppliance,

        [EnumMember]
        BMR,

        [EnumMember]
        DPU,

        [EnumMember]
        TWO,
    }
}
