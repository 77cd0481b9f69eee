/*
 * Holds the payload of the encryption-key events: a key name, the ids of the agents involved and,
 * when the four-argument constructor is used, a key status and a reason. The two-argument
 * constructor copies the given ids into a new AgentIdsCollection. The four-argument constructor
 * chains to it and then sets Status and Reason.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Linq;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Encryption;

namespace Replay.Core.Contracts.Events.EventDefinitions.Security
{
    /// <summary>
    /// An encryption key, the agents that use it and, for a status change, its new status and why.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public class SecurityEventsDetailsInfo : EventDetailsInfo
    {
        public SecurityEventsDetailsInfo()
        {
        }

        public SecurityEventsDetailsInfo(string keyName, IEnumerable<Guid> agentIds)
        {
            KeyName = keyName;
            // A fresh collection is built on every call, so later changes to the caller's sequence
            // do not reach this object.
            AgentIds = new AgentIdsCollection();
            // When agentIds is null, AgentIds ends up as an empty collection rather than null.
            if (agentIds != null)
            {
                foreach (var agentId in agentIds)
                {
                    AgentIds.Add(agentId);
                }
            }
        }

        /// <summary>
        /// The chained constructor runs first, so the key name and agent ids are already in place
        /// when Status and Reason are assigned.
        /// </summary>
        public SecurityEventsDetailsInfo(string keyName, IEnumerable<Guid> agentIds, EncryptionKeyStatus status, string reason)
            : this(keyName, agentIds)
        {
            Status = status;
            Reason = reason;
        }

        [DataMember]
        public string KeyName { get; set; }

        [DataMember]
        public EncryptionKeyStatus Status { get; set; }

        [DataMember]
        public string Reason { get; set; }
    }
}
