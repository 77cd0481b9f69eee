/*
 * Azure storage operations keyed by subscription: listing the storage accounts a subscription
 * offers, registering one as a cloud account, reading its metadata, and browsing its containers
 * and their folders.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud.Rackspace;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Contracts.Cloud;

namespace Replay.Core.Contracts.Cloud
{
    public interface IAzureCloudService
    {
        StorageAccountInfoCollection GetAvailableStorageAccounts(Guid subscriptionId);

        /// <summary>
        /// Ties a storage account of the subscription to the given cloud account id under a display
        /// name, with the protocol passed as text.
        /// </summary>
        void RegisterCloudAccount(string storageAccountName, Guid subscriptionId, Guid cloudAccountId, string displayName, string protocol);

        AzureAccountMetadata GetAzureAccountMetadata(string storageAccountName, Guid subscriptionId, string protocol);

        IEnumerable<CloudItem> ListContainers(Guid subscriptionId, string storageAccountName);

        IEnumerable<CloudItem> ListFolders(Guid subscriptionId, string storageAccountName, string containerName);
    }
}
