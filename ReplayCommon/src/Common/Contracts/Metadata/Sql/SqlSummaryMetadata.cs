using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// The SQL Server instances of a machine in short, for the agent's summary metadata.
    /// </summary>
    [DataContract(Name = "sqlSummaryMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class SqlSummaryMetadata
    {
        public SqlSummaryMetadata()
        {
            Instances = new List<InstanceSummary>();
        }

        [DataMember(Name = "instances", Order = 1)]
        public List<InstanceSummary> Instances { get; set; }
    }
}
