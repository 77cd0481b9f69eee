/*
 * Turns a cloud type and credentials into a disks manager. Only the Azure cloud type, paired with
 * Azure storage credentials, passes the check. The result reads disks through a page blob manager
 * made for those credentials and the caller's cancellation token, so listing calls made later
 * observe that token.
 */
using System;
using System.Globalization;
using System.Threading;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob;

namespace Replay.Common.Implementation.Cloud.WindowsAzure
{
    /// <summary>
    /// Machines are exported to (and deployed in) Azure only, so only an Azure account with its storage credentials
    /// gets a disks manager.
    /// </summary>
    public class CloudVirtualMachineDisksManagerFactory : ICloudVirtualMachineDisksManagerFactory
    {
        private readonly IWindowsAzurePageBlobManagerFactory _pageBlobManagerFactory;

        public CloudVirtualMachineDisksManagerFactory(IWindowsAzurePageBlobManagerFactory pageBlobManagerFactory)
        {
            _pageBlobManagerFactory = pageBlobManagerFactory;
        }

        public ICloudVirtualMachineDisksManager Create(CloudType cloudType, CloudCredentials credentials, CancellationToken cancellationToken)
        {
            var azureCredentials = credentials as WindowsAzureCredentials;
            // Both conditions must hold. Azure as the type with null credentials, or with
            // credentials of another kind, fails the same way as any other cloud type. This means
            // the cast result is never null past this check.
            if (cloudType != CloudType.Azure || azureCredentials == null)
            {
                throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture,
                    "Virtual machine disks are read from Azure storage accounts only, not from a '{0}' account", cloudType));
            }

            // A new page blob manager, and so a new storage client, is made on every call. Nothing
            // is shared between managers.
            return new WindowsAzureVirtualMachineDisksManager(_pageBlobManagerFactory.Create(azureCredentials, cancellationToken));
        }
    }
}
