/*
 * Declares seven factory methods, each building one check of a virtual machine deployment to
 * Windows Azure from the same deployment configuration and returning it as a ValidatorBase.
 */
using Replay.Core.Contracts.Cloud.Deployment;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Cloud.Deployment.Azure
{
    /// <summary>
    /// Creates the checks of a deploy to Windows Azure, each for the given deployment configuration.
    /// </summary>
    public interface IWindowsAzureVirtualMachineDeploymentRequestValidatorFactory
    {
        /// <summary>
        /// Returning the base type lets a caller hold the checks in one list and run each through
        /// ValidatorBase without knowing its concrete class.
        /// </summary>
        ValidatorBase CreateVirtualMachineConfigurationValidator(CloudVirtualMachineDeploymentConfiguration deploymentConfiguration);

        ValidatorBase CreateDataDiskCountValidator(CloudVirtualMachineDeploymentConfiguration deploymentConfiguration);

        ValidatorBase CreateTargetContainerValidator(CloudVirtualMachineDeploymentConfiguration deploymentConfiguration);

        ValidatorBase CreateDeploymentSlotValidator(CloudVirtualMachineDeploymentConfiguration deploymentConfiguration);

        ValidatorBase CreateDeploymentAgentPortsValidator(CloudVirtualMachineDeploymentConfiguration deploymentConfiguration);

        ValidatorBase CreateDeploymentCloudServiceValidator(CloudVirtualMachineDeploymentConfiguration deploymentConfiguration);

        ValidatorBase CreateDeploymentRoleSizeValidator(CloudVirtualMachineDeploymentConfiguration deploymentConfiguration);
    }
}
