/*
 * Lists the names of available virtual networks, returned as a serializable StringCollection.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.CollectionDataContracts;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    public interface IAzureNetworkManagementClientWrapper
    {
        StringCollection ListAvailableVirtualNetworks();
    }
}
