/*
 * Holds the details of a skipped nightly checksum check. The constructor stores one agent id in
 * the inherited AgentIds and sets a serialized Reason string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Events.EventDefinitions.Protection.Exchange
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class NightlyChecksumCheckSkippedEventDetailsInfo : EventDetailsInfo
    {
        public NightlyChecksumCheckSkippedEventDetailsInfo()
        {
        }

        public NightlyChecksumCheckSkippedEventDetailsInfo(Guid agentId, string reason)
        {
            // Assigns a fresh one-element collection, discarding any existing AgentIds, whereas
            // the Oracle counterpart appends to it.
            AgentIds = new AgentIdsCollection { agentId };
            Reason = reason;
        }

        [DataMember]
        public string Reason { get; set; }
    }
}
