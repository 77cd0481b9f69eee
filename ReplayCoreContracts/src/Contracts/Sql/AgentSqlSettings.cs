/*
 * Two per-machine SQL Server switches for nightly work, serialized under the lowercase names given
 * in each DataMember rather than the property names.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Sql
{
    /// <summary>
    /// The SQL Server settings of a protected machine.
    /// </summary>
    [DataContract(Name = "agentSqlSettings", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class AgentSqlSettings
    {
        [DataMember(Name = "enableNightlyAttachabilityCheck")]
        public bool EnableNightlyAttachabilityCheck { get; set; }

        /// <summary>
        /// As a plain bool it defaults to false, so log truncation stays off unless set.
        /// </summary>
        [DataMember(Name = "enableNightlyLogTruncation")]
        public bool EnableNightlyLogTruncation { get; set; }
    }
}
