using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// A SQL Server instance in short: its name and version, and whether it runs and is clustered.
    /// </summary>
    [DataContract(Name = "instanceSummary", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class InstanceSummary
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "version")]
        public SqlServerVersion Version { get; set; }

        [DataMember(Name = "isRunning")]
        public bool IsRunning { get; set; }

        [DataMember(Name = "isClustered")]
        public bool IsClustered { get; set; }
    }
}
