using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Cloud.Deployment.Azure
{
    /// <summary>
    /// Names an Azure cloud service of a subscription, reached with a cloud account (its storage account).
    /// </summary>
    [DataContract(Name = "windowsAzureCloudServiceBasedRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class WindowsAzureCloudServiceBasedRequest
    {
        [DataMember(Name = "cloudAccountId")]
        public Guid CloudAccountId { get; set; }

        [DataMember(Name = "subscriptionId")]
        public Guid SubscriptionId { get; set; }

        [DataMember(Name = "cloudServiceName")]
        public string CloudServiceName { get; set; }
    }
}
