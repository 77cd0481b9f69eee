/*
 * Each method returns a new WindowsAzureServiceManagementClient, which implements all four wrapper
 * interfaces, and nothing is shared or cached between calls. The interface type chosen only limits
 * what the caller sees of that same client.
 */
using System;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.Wrapper;
using Replay.Common.Implementation.Cloud.WindowsAzure.RestApi;
using Replay.Core.Contracts.Cloud.Deployment.Azure;

namespace Replay.Core.Implementation.Cloud.Deployment.Azure
{
    /// <summary>
    /// Creates the Service Management clients of one Azure subscription from its management certificate.
    /// </summary>
    public class WindowsAzureWrapperFactory : IWindowsAzureWrapperFactory
    {
        /// <summary>
        /// This method takes the URL first and the subscription last, unlike the other three. All
        /// four pass the values on to the client constructor in URL, certificate, subscription
        /// order.
        /// </summary>
        public IWindowsAzureRestApiWrapper CreateApiWrapper(Uri serviceManagementUrl, string certificateData, Guid subscriptionId)
        {
            return new WindowsAzureServiceManagementClient(serviceManagementUrl, certificateData, subscriptionId);
        }

        public IAzureComputeManagementClientWrapper CreateComputeManagementClientWrapper(Guid subscriptionId, string certificateData, Uri serviceManagementUrl)
        {
            return new WindowsAzureServiceManagementClient(serviceManagementUrl, certificateData, subscriptionId);
        }

        public IAzureStorageManagementClientWrapper CreateAzureStorageManagementClientWrapper(Guid subscriptionId, string certificateData, Uri serviceManagementUrl)
        {
            return new WindowsAzureServiceManagementClient(serviceManagementUrl, certificateData, subscriptionId);
        }

        public IAzureNetworkManagementClientWrapper CreateAzureNetworkManagementClientWrapper(Guid subscriptionId, string certificateData, Uri serviceManagementUrl)
        {
            return new WindowsAzureServiceManagementClient(serviceManagementUrl, certificateData, subscriptionId);
        }
    }
}
