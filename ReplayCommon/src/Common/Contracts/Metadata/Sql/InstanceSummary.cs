using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// A SQL Server instance in short: its name and version, and whether it runs and is clustered.
    /// </summary>
    [DataContract(Name = "instanceSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class InstanceSummary
    {
        [DataMember(Name = "name", Order = 1)]
        public string Name { get; set; }

        [DataMember(Name = "version", Order = 2)]
        public SqlServerVersion Version { get; set; }

        [DataMember(Name = "isRunning", Order = 3)]
        public bool IsRunning { get; set; }

        [DataMember(Name = "isClustered", Order = 4)]
        public bool IsClustered { get; set; }
    }
}
