using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Cloud.Deployment
{
    /// <summary>
    /// What a deploy of an exported machine to the cloud creates, and with which subscription.
    /// </summary>
    [DataContract(Name = "cloudVirtualMachineDeploymentConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudVirtualMachineDeploymentConfiguration
    {
        [DataMember(Name = "virtualMachineName")]
        public string VirtualMachineName { get; set; }

        [DataMember(Name = "subscriptionId")]
        public Guid SubscriptionId { get; set; }

        [DataMember(Name = "cloudAccountId")]
        public Guid CloudAccountId { get; set; }

        [DataMember(Name = "cloudServiceName")]
        public string CloudServiceName { get; set; }
    }
}
