/*
 * Reports subscription limits next to current use, for cores and for storage accounts. Headroom is
 * max minus current: 20 max cores with 14 in use leaves 6. Nothing here computes or checks it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Cloud.WindowsAzure;

namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.Wrapper
{
    [Serializable]
    [DataContract(Name = "azureSubscriptionUsageInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AzureSubscriptionUsageInfo
    {
        [DataMember(Name = "maxCoreCount")]
        public int MaxCoreCount { get; set; }

        [DataMember(Name = "currentCoreCount")]
        public int CurrentCoreCount { get; set; }

        [DataMember(Name = "maxStorageAccounts")]
        public int MaxStorageAccounts { get; set; }

        [DataMember(Name = "currentStorageAccounts")]
        public int CurrentStorageAccounts { get; set; }
    }
}
