using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Clouds
{
    /// <summary>
    /// The virtual machines being deployed and the cloud they are deployed to.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class DeployCloudVirtualMachineEventDetailsInfo : EventDetailsInfo
    {
        [DataMember]
        public string VirtualMachineNamesSummary { get; set; }

        [DataMember]
        public string CloudType { get; set; }
    }
}
