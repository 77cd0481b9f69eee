using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines
{
    /// <summary>
    /// The machine an event of its protection concerns.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class ProtectionEventDetailsInfo : EventDetailsInfo
    {
        public ProtectionEventDetailsInfo()
        {
        }

        public ProtectionEventDetailsInfo(Guid agentId)
        {
            AgentIds.Add(agentId);
        }

        public ProtectionEventDetailsInfo(Guid agentId, string agentDisplayName)
            : this(agentId)
        {
            AgentDisplayName = agentDisplayName;
        }

        /// <summary>
        /// The name of the machine as the event names it, when it differs from the display name the Core keeps.
        /// </summary>
        [DataMember]
        public string AgentName { get; set; }
    }
}
