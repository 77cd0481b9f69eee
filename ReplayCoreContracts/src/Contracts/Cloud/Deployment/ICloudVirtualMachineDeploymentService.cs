using System;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Core.Contracts.Cloud.Deployment.Azure;

namespace Replay.Core.Contracts.Cloud.Deployment
{
    /// <summary>
    /// Deploys machines exported to Azure as virtual machines there: queues a deployment, lists what a deployment can
    /// take (exported disks, cloud services, sizes, networks) and checks a deployment before it is queued.
    /// </summary>
    public interface ICloudVirtualMachineDeploymentService
    {
        Guid ForceCloudVirtualMachineDeployment(DeployCloudVirtualMachineJobRequest request);

        CloudVirtualMachineDiskMetadataCollection GetDisksAvailableForVirtualMachineDeployment(WindowsAzureFilesLocation location);

        WindowsAzureCloudServiceMetadataCollection ListWindowsAzureCloudServices(Guid cloudAccountId, Guid subscriptionId);

        WindowsAzureVirtualMachineSizeMetadataCollection ListAvailableWindowsAzureVirtualMachineSizes(Guid cloudAccountId, Guid subscriptionId, string cloudServiceName);

        StringCollection ListAvailableWindowsAzureVirtualNetworks(Guid cloudAccountId, Guid subscriptionId);

        void ValidateDeploymentRequest(DeployCloudVirtualMachineJobRequest request);

        WindowsAzureDeploymentMetadata GetWindowsAzureDeployment(Guid cloudAccountId, Guid subscriptionId, string cloudServiceName);

        void ValidateAzureDeploymentService(WindowsAzureCloudServiceBasedRequest request);

        int GetTransferDataServerPort(Guid agentId);

        void ValidateAzureVirtualMachineConfiguration(WindowsAzureVirtualMachineDeploymentConfiguration configuration);
    }
}
