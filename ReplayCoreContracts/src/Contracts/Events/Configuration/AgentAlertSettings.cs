using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.Configuration
{
    /// <summary>
    /// The notification groups of one agent; null when the agent has none of its own.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events/configuration")]
    public class AgentAlertSettings
    {
        [DataMember]
        public AlertNotificationGroupsCollection AgentAlertingPolicy { get; set; }
    }
}
