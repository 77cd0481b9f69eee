using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    public interface IAzureComputeManagementClientWrapper
    {
        WindowsAzureCloudServiceMetadataCollection ListCloudServices(string resourceGroup, string location);

        IEnumerable<string> GetCompatibleRoleSizesForCloudService(string cloudServiceName);

        WindowsAzureDeploymentMetadata GetDeploymentBySlot(string cloudServiceName, string deploymentSlot);

        /// <summary>
        /// Registers a virtual disk blob of the subscription's storage as a disk (the operating system disk, or a data disk).
        /// </summary>
        void AddDisk(string diskName, Uri mediaLink, bool isOperatingSystemDisk);

        /// <summary>
        /// Removes the registration of a disk (its blob stays).
        /// </summary>
        void DeleteDisk(string diskName);

        /// <summary>
        /// Creates a virtual machine from registered disks in the production slot of the cloud service.
        /// </summary>
        void CreateVirtualMachineDeployment(string cloudServiceName, string virtualMachineName, string roleSize,
            string operatingSystemDiskName, IList<string> dataDiskNames);
    }
}
