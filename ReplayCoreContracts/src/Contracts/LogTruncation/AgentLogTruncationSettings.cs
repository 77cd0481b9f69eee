using System.Runtime.Serialization;

namespace Replay.Core.Contracts.LogTruncation
{
    /// <summary>
    /// Whether the nightly jobs truncate a machine's SQL Server and Exchange logs (handed to a replica of the machine).
    /// </summary>
    [DataContract(Name = "agentLogTruncationSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentLogTruncationSettings
    {
        [DataMember(Name = "truncateSqlLogs")]
        public bool TruncateSqlLogs { get; set; }

        [DataMember(Name = "truncateExchangeLogs")]
        public bool TruncateExchangeLogs { get; set; }
    }
}
