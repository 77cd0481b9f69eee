using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount
{
    /// <summary>
    /// The details of an event about dismounting or mounting databases around a restore.
    /// </summary>
    [DataContract(Namespace = "http://replay.com/events")]
    public abstract class RemountEventDetailsInfo : EventDetailsInfo
    {
        protected RemountEventDetailsInfo()
        {
        }

        protected RemountEventDetailsInfo(Guid agentId, Guid jobId)
        {
            AgentIds = new Replay.Core.Contracts.Agents.AgentIdsCollection { agentId };
            JobId = jobId;
        }
    }
}
