/*
 * Serializable Oracle remount details. The constructor hands the machine and job ids to the
 * remount base, which wraps the machine id in a new one-element AgentIds collection; the
 * constructor then stores the server name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Oracle
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class OracleEventDetailsInfo : RemountEventDetailsInfo
    {
        public OracleEventDetailsInfo()
        {
        }

        public OracleEventDetailsInfo(Guid agentId, Guid jobId, string serverName)
            : base(agentId, jobId)
        {
            ServerName = serverName;
        }

        [DataMember]
        public string ServerName { get; set; }
    }
}
