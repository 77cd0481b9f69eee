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
    }
}
