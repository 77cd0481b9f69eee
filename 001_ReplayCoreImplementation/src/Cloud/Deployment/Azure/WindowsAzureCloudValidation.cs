/*
 * Gives the Azure deployment validators the Windows Azure credentials of a cloud account and the
 * storage account name stored in them, or throws when the account has no such credentials.
 */
using System;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Implementation.Cloud;
using Replay.Core.Contracts.Cloud;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Cloud.Deployment.Azure
{
    /// <summary>
    /// What the Azure deployment validators share: the storage account of a cloud account.
    /// </summary>
    internal static class WindowsAzureCloudValidation
    {
        public static WindowsAzureCredentials GetCredentials(CloudAccount cloudAccount)
        {
            // A null account and an account with other credentials take the same path, so both end
            // in one InvalidOperationException.
            var credentials = cloudAccount == null ? null : cloudAccount.Credentials as WindowsAzureCredentials;
            if (credentials == null)
            {
                // With no account there is no display name, so the message gets an empty string.
                throw new InvalidOperationException(SafeFormatter.Format(CoreCloudLocalization.Culture,
                    CoreCloudLocalization.AzureCloudAccountIsNotWindowsAzure, cloudAccount == null ? string.Empty : cloudAccount.DisplayName));
            }
            return credentials;
        }

        public static string GetStorageAccountName(CloudAccount cloudAccount)
        {
            return GetCredentials(cloudAccount).AccountName;
        }
    }
}
