using Replay.Core.Contracts.Cloud.Deployment;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Cloud.Deployment
{
    /// <summary>
    /// Builds the validator that fits the kind of a deployment configuration.
    /// </summary>
    public interface ICloudVirtualMachineDeploymentValidatorStorage
    {
        ValidatorBase GetValidator(CloudVirtualMachineDeploymentConfiguration configuration);
    }
}
