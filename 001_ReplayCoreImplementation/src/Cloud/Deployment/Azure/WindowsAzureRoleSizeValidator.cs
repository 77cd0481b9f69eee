/*
 * Asks Azure service management for the location of the cloud account's storage account. It then
 * lists the virtual machine sizes in that location and throws when none is available and enabled
 * for the subscription.
 */
using System;
using System.Linq;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Implementation.Cloud;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Cloud.Deployment.Azure
{
    /// <summary>
    /// Checks that the region of the cloud account's storage account offers the subscription at least one
    /// virtual machine size.
    /// </summary>
    public sealed class WindowsAzureRoleSizeValidator : ValidatorBase
    {
        private readonly CloudAccount _cloudAccount;
        private readonly IWindowsAzureWrapperFactory _wrapperFactory;
        private readonly Uri _serviceManagementUrl;
        private readonly string _certificateData;
        /// <summary>
        /// All five values are kept from the constructor and used only when Validate runs, so
        /// creating the validator calls nothing.
        /// </summary>
        private readonly WindowsAzureVirtualMachineDeploymentConfiguration _configuration;

        public WindowsAzureRoleSizeValidator(CloudAccount cloudAccount, IWindowsAzureWrapperFactory wrapperFactory,
            Uri serviceManagementUrl, string certificateData, WindowsAzureVirtualMachineDeploymentConfiguration configuration)
        {
            _cloudAccount = cloudAccount;
            _wrapperFactory = wrapperFactory;
            _serviceManagementUrl = serviceManagementUrl;
            _certificateData = certificateData;
            _configuration = configuration;
        }

        public override void Validate()
        {
            // The two wrapper factories take the same three values in different orders: this one
            // takes subscription, certificate, URL, while the API wrapper takes URL, certificate,
            // subscription.
            var storageWrapper = _wrapperFactory.CreateAzureStorageManagementClientWrapper(_configuration.SubscriptionId, _certificateData, _serviceManagementUrl);
            // An account without Windows Azure credentials throws here, before any sizes are
            // listed.
            var location = storageWrapper.GetAzureStorageAccountProperties(WindowsAzureCloudValidation.GetStorageAccountName(_cloudAccount)).Location;
            var apiWrapper = _wrapperFactory.CreateApiWrapper(_serviceManagementUrl, _certificateData, _configuration.SubscriptionId);
            // Sizes with any other availability flag don't count, and an empty list also fails.
            if (!apiWrapper.ListVirtualMachineRoleSizes(location).Any(s =>
                s.VirtualMachineSizeAvailabilityFlags == VirtualMachineSizeAvailabilityFlags.AvailableAndEnabledForCurrentSubscription
                || s.VirtualMachineSizeAvailabilityFlags == VirtualMachineSizeAvailabilityFlags.AvailableAndEnabledForSelectedSubscription))
            {
                // The message names the location and the subscription that were checked.
                throw new InvalidOperationException(SafeFormatter.Format(CoreCloudLocalization.Culture,
                    CoreCloudLocalization.AzureNoRoleSizeAvailable, location, _configuration.SubscriptionId));
            }
        }
    }
}
