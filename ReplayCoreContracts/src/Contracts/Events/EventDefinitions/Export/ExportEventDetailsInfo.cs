using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Export
{
    /// <summary>
    /// An export of an agent's recovery point (or its configuration): the agent, the job and where it goes.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class ExportEventDetailsInfo : EventDetailsInfo
    {
        public ExportEventDetailsInfo()
        {
        }

        public ExportEventDetailsInfo(Guid agentId)
        {
            AgentIds.Add(agentId);
        }

        public ExportEventDetailsInfo(string locationDescription, Guid agentId, Guid jobId)
            : this(agentId)
        {
            LocationDescription = locationDescription;
            JobId = jobId;
        }

        [DataMember]
        public string LocationDescription { get; set; }
    }
}
