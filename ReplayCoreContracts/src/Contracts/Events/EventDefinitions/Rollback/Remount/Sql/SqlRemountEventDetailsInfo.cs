/*
 * Serializable details for remounting a SQL database, built on the server-level details. The
 * constructor passes the machine, job and server straight through. DatabaseName has no constructor
 * parameter and must be set afterwards.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount;

namespace Replay.Core.Contracts.Events.EventDefinitions.Rollback.Remount.Sql
{
    [DataContract(Namespace = "http://replay.com/events")]
    public class SqlRemountEventDetailsInfo : SqlServerEventDetailsInfo
    {
        public SqlRemountEventDetailsInfo()
        {
        }

        public SqlRemountEventDetailsInfo(Guid agentId, Guid jobId, string serverName)
            : base(agentId, jobId, serverName)
        {
        }

        [DataMember]
        public string DatabaseName { get; set; }
    }
}
