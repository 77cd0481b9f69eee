using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// SQL instance credentials to store for agents, and whether to turn on their nightly SQL
    /// attachability check and log truncation.
    /// </summary>
    [DataContract(Name = "agentSqlInstancesChecksConfig", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentSqlInstancesChecksConfig
    {
        public AgentSqlInstancesChecksConfig()
        {
            AgentSqlInstanceCredentialsCollection = new AgentSqlInstanceCredentialsCollection();
        }

        [DataMember(Name = "agentSqlInstanceCredentialsCollection")]
        public AgentSqlInstanceCredentialsCollection AgentSqlInstanceCredentialsCollection { get; set; }

        [DataMember(Name = "enableSqlAttachabilityCheck")]
        public bool EnableSqlAttachabilityCheck { get; set; }

        [DataMember(Name = "enableSqlLogTruncation")]
        public bool EnableSqlLogTruncation { get; set; }
    }
}
