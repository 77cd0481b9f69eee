using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// The credentials of one SQL instance of an agent, the agent named by its host name.
    /// </summary>
    [DataContract(Name = "agentSqlInstanceCredentials", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentSqlInstanceCredentials
    {
        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "sqlInstanceCredentials")]
        public InstanceCredentials SqlInstanceCredentials { get; set; }
    }
}
