/*
 * Wraps REST calls that list the virtual machine sizes offered in a location, each with
 * availability flags, and read the subscription's core and storage-account usage.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud.WindowsAzure;

namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.Wrapper
{
    public interface IWindowsAzureRestApiWrapper
    {
        WindowsAzureVirtualMachineSizeMetadataCollection ListVirtualMachineRoleSizes(string location);

        AzureSubscriptionUsageInfo GetAzureSubscriptionUsageInfo();
    }
}
