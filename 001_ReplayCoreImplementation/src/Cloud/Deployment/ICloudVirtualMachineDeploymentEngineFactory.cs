using System.Threading;

using Replay.Core.Contracts.Cloud.Deployment;

namespace Replay.Core.Implementation.Cloud.Deployment
{
    public interface ICloudVirtualMachineDeploymentEngineFactory
    {
        /// <summary>
        /// The engine for the cloud that the kind of the configuration names.
        /// </summary>
        ICloudVirtualMachineDeploymentEngine Create(CloudVirtualMachineDeploymentConfiguration configuration, CancellationToken cancellationToken);
    }
}
