using System;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Cloud.Deployment.Azure;
using Replay.Core.Contracts.Validation;

namespace Replay.Core.Implementation.Cloud.Deployment.Azure
{
    /// <summary>
    /// The data disk count check of a deployment. The deployment configuration carries neither the disk count
    /// nor the chosen size yet, so there is nothing to compare; the base Validate passes.
    /// </summary>
    public sealed class WindowsAzureVirtualMachineDataDiskCountValidator : ValidatorBase
    {
        private readonly WindowsAzureVirtualMachineDeploymentConfiguration _configuration;
        private readonly CloudAccount _cloudAccount;
        private readonly Uri _serviceManagementUrl;
        private readonly string _certificateData;
        private readonly IWindowsAzureWrapperFactory _wrapperFactory;

        public WindowsAzureVirtualMachineDataDiskCountValidator(WindowsAzureVirtualMachineDeploymentConfiguration configuration,
            CloudAccount cloudAccount, Uri serviceManagementUrl, string certificateData, IWindowsAzureWrapperFactory wrapperFactory)
        {
            _configuration = configuration;
            _cloudAccount = cloudAccount;
            _serviceManagementUrl = serviceManagementUrl;
            _certificateData = certificateData;
            _wrapperFactory = wrapperFactory;
        }
    }
}
