/*
 * Validates an Azure deployment target in one Validate call. It builds compute and storage
 * management clients from the factory, using the held subscription, certificate and endpoint. It
 * then looks the cloud service up by name, reads the properties of the storage account that the
 * cloud account names, and compares the two regions. Either failure throws
 * InvalidOperationException with a localized message, and success returns nothing. No client or
 * result is kept between calls, so each Validate queries the service again.
 */
using System;
using System.Linq;
using Replay.Common.Implementation.Cloud;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Cloud.Deployment.Azure
{
    /// <summary>
    /// Checks that the cloud service exists in the subscription and lies in the region of the cloud account's
    /// storage account, where the deployed disks are.
    /// </summary>
    public sealed class WindowsAzureVirtualMachineCloudServiceValidator : ValidatorBase
    {
        private readonly CloudAccount _cloudAccount;
        private readonly IWindowsAzureWrapperFactory _wrapperFactory;
        private readonly string _managedCertificate;
        private readonly Uri _serviceManagementUri;
        private readonly Guid _subscriptionId;
        private readonly string _cloudServiceName;

        public WindowsAzureVirtualMachineCloudServiceValidator(CloudAccount cloudAccount, IWindowsAzureWrapperFactory wrapperFactory,
            string managedCertificate, Uri serviceManagementUri, Guid subscriptionId, string cloudServiceName)
        {
            _cloudAccount = cloudAccount;
            _wrapperFactory = wrapperFactory;
            _managedCertificate = managedCertificate;
            _serviceManagementUri = serviceManagementUri;
            _subscriptionId = subscriptionId;
            _cloudServiceName = cloudServiceName;
        }

        public override void Validate()
        {
            var computeWrapper = _wrapperFactory.CreateComputeManagementClientWrapper(_subscriptionId, _managedCertificate, _serviceManagementUri);
            // The match is the first listed service whose name equals _cloudServiceName ignoring
            // case, so 'MySvc' and 'mysvc' count as the same service.
            var cloudService = computeWrapper.ListCloudServices(null, null)
                .FirstOrDefault(s => string.Equals(s.Name, _cloudServiceName, StringComparison.OrdinalIgnoreCase));
            // A missing service ends the check here, before any storage management client is
            // created or called.
            if (cloudService == null)
            {
                throw new InvalidOperationException(SafeFormatter.Format(CoreCloudLocalization.Culture,
                    CoreCloudLocalization.AzureCloudServiceNotFound, _cloudServiceName, _subscriptionId));
            }

            var storageWrapper = _wrapperFactory.CreateAzureStorageManagementClientWrapper(_subscriptionId, _managedCertificate, _serviceManagementUri);
            // The storage account name comes from
            // WindowsAzureCloudValidation.GetStorageAccountName applied to the cloud account. The
            // region compared below is therefore that account's region.
            var storageAccount = storageWrapper.GetAzureStorageAccountProperties(WindowsAzureCloudValidation.GetStorageAccountName(_cloudAccount));
            // A service in an affinity group has no location of its own; it is compared by group then.
            var sameRegion = !string.IsNullOrEmpty(cloudService.Location)
                ? string.Equals(cloudService.Location, storageAccount.Location, StringComparison.OrdinalIgnoreCase)
                : string.Equals(cloudService.ResourceGroup, storageAccount.ResourceGroup, StringComparison.OrdinalIgnoreCase);
            if (!sameRegion)
            {
                // The message falls back to the resource group when a location is null. An empty
                // but non-null location is printed as it is.
                throw new InvalidOperationException(SafeFormatter.Format(CoreCloudLocalization.Culture,
                    CoreCloudLocalization.AzureCloudServiceInOtherRegion, _cloudServiceName, cloudService.Location ?? cloudService.ResourceGroup,
                    storageAccount.Name, storageAccount.Location ?? storageAccount.ResourceGroup));
            }
        }
    }
}
