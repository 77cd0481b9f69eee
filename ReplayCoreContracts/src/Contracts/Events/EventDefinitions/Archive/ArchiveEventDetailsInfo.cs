using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Archive
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class ArchiveEventDetailsInfo : EventDetailsInfo
    {
        public ArchiveEventDetailsInfo()
        {
        }

        /// <summary>
        /// Details naming the machines the archive job concerns, as one comma-separated text.
        /// </summary>
        public ArchiveEventDetailsInfo(string agentDisplayNames)
        {
            AgentDisplayName = agentDisplayNames;
        }

        /// <summary>
        /// "Scheduled" for a scheduled archive; null for an archive started by hand.
        /// </summary>
        [DataMember]
        public string ArchiveTypeFriendlyName { get; set; }

        [DataMember]
        public string ImportFailureReason { get; set; }
    }
}
