/*
 * Whether a repository is local or on the network. Because LocalRepository is 0, an unset
 * RepositoryMetadata.RepositoryType reads as local.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts
{
    [DataContract(Name = "repositoryTypeDefinition", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts")]
    public enum RepositoryTypeDefinition
    {
        [EnumMember]
        LocalRepository = 0,

        [EnumMember]
        NetworkRepository = 1
    }
}
