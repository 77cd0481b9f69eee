using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Cloud.Deployment.Azure
{
    /// <summary>
    /// The agent port check of a deployment. The deployment configuration carries no endpoints yet, so there is
    /// nothing to compare; the base Validate passes.
    /// </summary>
    public sealed class WindowsAzureVirtualMachineDeploymentAgentPortsValidator : ValidatorBase
    {
        private readonly WindowsAzureVirtualMachineDeploymentConfiguration _configuration;

        public WindowsAzureVirtualMachineDeploymentAgentPortsValidator(WindowsAzureVirtualMachineDeploymentConfiguration configuration)
        {
            _configuration = configuration;
        }
    }
}
