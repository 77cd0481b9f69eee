using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.ApplianceEvents
{
    /// <summary>
    /// Details of an appliance event: the appliance status, or the message of what happened.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class ApplianceDetailsInfo : EventDetailsInfo
    {
        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public string EventCode { get; set; }

        [DataMember]
        public string EventMessage { get; set; }
    }
}
