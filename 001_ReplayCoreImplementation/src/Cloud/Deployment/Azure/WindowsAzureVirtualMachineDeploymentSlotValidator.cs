/*
 * Validates that a deployment may go into the cloud service's production slot by asking the
 * compute client for the deployment there. A WindowsAzureResourceNotFoundException means the slot
 * is empty and passes, and a null deployment passes too. Any status other than Running or
 * Suspended, compared ignoring case, throws InvalidOperationException with a localized message
 * naming the machine, subscription and cloud service.
 */
using System;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Implementation.Cloud;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.Validation;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Cloud.Deployment.Azure
{
    /// <summary>
    /// Checks that the production slot of the cloud service is free or settled (running or suspended), so the
    /// new machine does not meet a deployment that is still changing.
    /// </summary>
    public sealed class WindowsAzureVirtualMachineDeploymentSlotValidator : ValidatorBase
    {
        /// <summary>
        /// This is the same slot name the deployment engine polls in EndDeploy.
        /// </summary>
        private const string ProductionSlot = "Production";

        private readonly IAzureComputeManagementClientWrapper _computeManagementClientWrapper;
        private readonly WindowsAzureVirtualMachineDeploymentConfiguration _configuration;

        public WindowsAzureVirtualMachineDeploymentSlotValidator(IAzureComputeManagementClientWrapper computeManagementClientWrapper,
            WindowsAzureVirtualMachineDeploymentConfiguration configuration)
        {
            _computeManagementClientWrapper = computeManagementClientWrapper;
            _configuration = configuration;
        }

        public override void Validate()
        {
            WindowsAzureDeploymentMetadata deployment;
            try
            {
                // Other exceptions from this call are not caught and propagate out of Validate.
                deployment = _computeManagementClientWrapper.GetDeploymentBySlot(_configuration.CloudServiceName, ProductionSlot);
            }
            catch (WindowsAzureResourceNotFoundException)
            {
                // An empty slot takes the new deployment.
                return;
            }

            if (deployment != null
                && !string.Equals(deployment.Status, "Running", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(deployment.Status, "Suspended", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(SafeFormatter.Format(CoreCloudLocalization.Culture,
                    CoreCloudLocalization.AzureCanNotStartDeployInBusyCloudService, _configuration.VirtualMachineName,
                    _configuration.SubscriptionId, _configuration.CloudServiceName));
            }
        }
    }
}
