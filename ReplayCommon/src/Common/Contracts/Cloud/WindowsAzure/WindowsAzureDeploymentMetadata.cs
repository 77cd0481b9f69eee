/*
 * Describes one deployment of a cloud service, as GetDeploymentBySlot returns it. Slot holds a
 * string such as DeploymentSlots.Production. RoleNames stays null if a deserialized message leaves
 * it out.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    [Serializable]
    [DataContract(Name = "windowsAzureDeploymentMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class WindowsAzureDeploymentMetadata
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "slot")]
        public string Slot { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "virtualNetworkName")]
        public string VirtualNetworkName { get; set; }

        [DataMember(Name = "roleNames")]
        public List<string> RoleNames { get; set; }
    }
}
