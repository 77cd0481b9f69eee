/*
 * Declares three validation entry points: one for any deployment configuration, and two Azure ones
 * to which the caller supplies the management clients, account and certificate data.
 */
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Cloud.Deployment;
using Replay.Core.Contracts.Cloud.Deployment.Azure;

namespace Replay.Core.Implementation.Cloud
{
    /// <summary>
    /// Runs the checks of a deploy of an exported machine to the cloud; a failed check throws.
    /// </summary>
    public interface ICloudVirtualMachineDeploymentValidationHelper
    {
        void ValidateDeploymentConfiguration(CloudVirtualMachineDeploymentConfiguration configuration);

        /// <summary>
        /// Its parameters match those of the WindowsAzureVirtualMachineCloudServiceValidator
        /// constructor, in a different order.
        /// </summary>
        void ValidateAzureDeploymentService(IWindowsAzureWrapperFactory azureWrapperFactory, CloudAccount cloudAccount, System.Uri serviceManagementUri,
            string managedCertificate, System.Guid subscriptionId, string cloudServiceName);

        /// <summary>
        /// Takes the whole disk metadata collection, whereas
        /// WindowsAzureVirtualMachineConfigurationValidator takes a single main disk.
        /// </summary>
        void ValidateAzureVirtualMachineConfiguration(WindowsAzureVirtualMachineDeploymentConfiguration configuration,
            IAzureComputeManagementClientWrapper computeManagementClientWrapper, IAzureStorageManagementClientWrapper storageManagementClientWrapper,
            CloudVirtualMachineDiskMetadataCollection disksMetadata, CloudAccount cloudAccount);
    }
}
