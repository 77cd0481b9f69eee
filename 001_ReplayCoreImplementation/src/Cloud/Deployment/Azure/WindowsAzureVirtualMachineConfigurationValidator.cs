/*
 * Validates a deployment configuration with clients the caller has already built. First the
 * virtual machine name must not be null, empty or whitespace. Then the storage account name
 * derived from the cloud account must appear, ignoring case, in the list of storage accounts that
 * the storage client returns. The first failed check throws InvalidOperationException, so a
 * missing name is reported before the storage service is asked anything.
 */
using System;
using System.Linq;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Implementation.Cloud;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Cloud.Deployment;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Cloud.Deployment.Azure
{
    /// <summary>
    /// Checks that the machine to deploy has a name and that the storage account of the cloud account belongs to
    /// the subscription that the deployment uses.
    /// </summary>
    public sealed class WindowsAzureVirtualMachineConfigurationValidator : ValidatorBase
    {
        private readonly WindowsAzureVirtualMachineDeploymentConfiguration _configuration;
        private readonly IAzureComputeManagementClientWrapper _computeManagementClientWrapper;
        private readonly IAzureStorageManagementClientWrapper _storageManagementClientWrapper;
        private readonly CloudAccount _cloudAccount;
        private readonly CloudVirtualMachineDiskMetadata _mainDisk;

        public WindowsAzureVirtualMachineConfigurationValidator(WindowsAzureVirtualMachineDeploymentConfiguration configuration,
            IAzureComputeManagementClientWrapper computeManagementClientWrapper, IAzureStorageManagementClientWrapper storageManagementClientWrapper,
            CloudAccount cloudAccount, CloudVirtualMachineDiskMetadata mainDisk)
        {
            _configuration = configuration;
            _computeManagementClientWrapper = computeManagementClientWrapper;
            _storageManagementClientWrapper = storageManagementClientWrapper;
            _cloudAccount = cloudAccount;
            _mainDisk = mainDisk;
        }

        public override void Validate()
        {
            // A name of only spaces, such as "   ", fails here too, because IsNullOrWhiteSpace is
            // used rather than IsNullOrEmpty.
            if (string.IsNullOrWhiteSpace(_configuration.VirtualMachineName))
            {
                throw new InvalidOperationException(CoreCloudLocalization.AzureVirtualMachineNameIsNotSpecified);
            }

            var storageAccountName = WindowsAzureCloudValidation.GetStorageAccountName(_cloudAccount);
            // The full account list is fetched on every Validate call. The ordinal ignore-case
            // comparer lets 'Store1' match 'store1', but 'Store1 ' with a trailing space does not
            // match.
            if (!_storageManagementClientWrapper.GetAvailableStorageAccounts().Contains(storageAccountName, StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(SafeFormatter.Format(CoreCloudLocalization.Culture,
                    CoreCloudLocalization.AzureStorageAccountIsNotInSubscription, storageAccountName, _configuration.SubscriptionId));
            }
        }
    }
}
