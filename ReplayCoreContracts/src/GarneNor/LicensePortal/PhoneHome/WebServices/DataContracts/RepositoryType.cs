/*
 * Enum for RepositoryMetadata.RepositoryEngineType, with explicit values 0 to 2. Unknown is 0, the
 * value an unset member takes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts
{
    [DataContract(Name = "repositoryType", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts")]
    public enum RepositoryType
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        V1 = 1,

        [EnumMember]
        V2 = 2
    }
}
