using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Sql;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// A SQL Server instance installed on the Core's machine.
    /// </summary>
    [DataContract(Name = "instanceSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class InstanceSummary
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "version")]
        public SqlServerVersion Version { get; set; }
    }
}
