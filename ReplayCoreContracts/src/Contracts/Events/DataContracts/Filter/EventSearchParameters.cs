using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.CollectionDataContracts;

namespace Replay.Core.Contracts.Events.DataContracts.Filter
{
    /// <summary>
    /// Selects stored events. UserSearchRequest is a text to find in the message, which may name
    /// jobs as "JobId: [id, id]".
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class EventSearchParameters
    {
        [DataMember]
        public GuidCollection CoreIds { get; set; }

        [DataMember]
        public GuidCollection AgentIds { get; set; }

        [DataMember]
        public List<EventLevel> EventLevels { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }

        [DataMember]
        public string UserSearchRequest { get; set; }

        [DataMember]
        public bool IsAlert { get; set; }
    }
}
