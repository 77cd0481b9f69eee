/*
 * Gives the Azure form of account metadata: storage account name, subscription Guid and endpoint
 * suffix. AccountMetadata names this type as known, so it serializes where the base type is
 * declared.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud.Metadata;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    [Serializable]
    [DataContract(Name = "azureAccountMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AzureAccountMetadata : AccountMetadata
    {
        [DataMember(Name = "storageAccountName")]
        public string StorageAccountName { get; set; }

        [DataMember(Name = "subscriptionId")]
        public Guid SubscriptionId { get; set; }

        [DataMember(Name = "endpointSuffix")]
        public string EndpointSuffix { get; set; }
    }
}
