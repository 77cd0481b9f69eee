/*
 * Size and kind of one repository of the Core, listed in
 * CoreExtendedMetadata.RepositoriesMetadata.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts
{
    [DataContract(Name = "repositoryMetadata", Namespace = "http://schemas.datacontract.org/2004/07/GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts")]
    public class RepositoryMetadata
    {
        /// <summary>
        /// Guid here is a string, not a System.Guid, so no format is enforced.
        /// </summary>
        [DataMember(Name = "guid")]
        public string Guid { get; set; }

        [DataMember(Name = "repositoryType")]
        public RepositoryTypeDefinition RepositoryType { get; set; }

        [DataMember(Name = "totalSize")]
        public long TotalSize { get; set; }

        [DataMember(Name = "usedSize")]
        public long UsedSize { get; set; }

        /// <summary>
        /// The property RepositoryType holds the local-or-network enum RepositoryTypeDefinition,
        /// while RepositoryEngineType holds the enum named RepositoryType; the names cross over.
        /// </summary>
        [DataMember(Name = "repositoryEngineType")]
        public RepositoryType RepositoryEngineType { get; set; }
    }
}
