/*
 * Factory for Azure service management wrappers: one REST API wrapper and client wrappers for
 * compute, storage and network. Each method takes the subscription id, certificate data and
 * service management URL, but CreateApiWrapper takes them in a different order from the other
 * three.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.Wrapper;

namespace Replay.Core.Contracts.Cloud.Deployment.Azure
{
    public interface IWindowsAzureWrapperFactory
    {
        IWindowsAzureRestApiWrapper CreateApiWrapper(Uri serviceManagementUrl, string certificateData, Guid subscriptionId);

        IAzureComputeManagementClientWrapper CreateComputeManagementClientWrapper(Guid subscriptionId, string certificateData, Uri serviceManagementUrl);

        IAzureStorageManagementClientWrapper CreateAzureStorageManagementClientWrapper(Guid subscriptionId, string certificateData, Uri serviceManagementUrl);

        IAzureNetworkManagementClientWrapper CreateAzureNetworkManagementClientWrapper(Guid subscriptionId, string certificateData, Uri serviceManagementUrl);
    }
}
