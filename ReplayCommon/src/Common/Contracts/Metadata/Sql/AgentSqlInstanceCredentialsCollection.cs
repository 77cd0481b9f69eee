/*
 * A list of per-agent SQL instance credentials, the list that AgentSqlInstancesChecksConfig
 * carries; the second constructor copies the given sequence into the new list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql
{
    [CollectionDataContract(Name = "agentSqlInstanceCredentialsCollection", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentSqlInstanceCredentialsCollection : List<AgentSqlInstanceCredentials>
    {
        public AgentSqlInstanceCredentialsCollection() { }

        public AgentSqlInstanceCredentialsCollection(IEnumerable<AgentSqlInstanceCredentials> collection) : base(collection) { }
    }
}
