/*
 * Feature value that CorePhoneHomeData reports for the Core. Members have no explicit numbers, so
 * they count up from Unknown = 0, and on the wire each is sent by its name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts
{
    [DataContract(Name = "CoreFeature", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts")]
    public enum CoreFeature
    {
        [EnumMember]
        Unknown,

        [EnumMember]
        DL,

        [EnumMember]
        R,

        [EnumMember]
        T,
    }
}
