/*
 * Looks up storage accounts: enumerate the account names, then, for one name, read its primary key
 * or its properties.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    public interface IAzureStorageManagementClientWrapper
    {
        IEnumerable<string> GetAvailableStorageAccounts();

        string GetStorageAccountPrimaryKey(string storageAccountName);

        AzureStorageAccountProperties GetAzureStorageAccountProperties(string storageAccountName);
    }
}
