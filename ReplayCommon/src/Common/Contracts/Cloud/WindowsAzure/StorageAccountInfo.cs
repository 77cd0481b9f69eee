/*
 * Describes a storage account as listed to the user: name and location, plus the cloud account it
 * belongs to and that account's Azure metadata.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud.Metadata;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    [Serializable]
    [DataContract(Name = "storageAccountInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class StorageAccountInfo
    {
        [DataMember(Name = "storageAccountName")]
        public string StorageAccountName { get; set; }

        [DataMember(Name = "location")]
        public string Location { get; set; }

        /// <summary>
        /// The id is nullable, so an entry can carry no cloud account id; the display name and
        /// metadata may then be null as well.
        /// </summary>
        [DataMember(Name = "cloudAccountId")]
        public Guid? CloudAccountId { get; set; }

        [DataMember(Name = "cloudAccountDisplayName")]
        public string CloudAccountDisplayName { get; set; }

        [DataMember(Name = "azureAccountMetadata")]
        public AzureAccountMetadata AzureAccountMetadata { get; set; }
    }
}
