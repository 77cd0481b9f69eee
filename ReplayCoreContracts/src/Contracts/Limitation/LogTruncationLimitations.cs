using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Limitation
{
    /// <summary>
    /// Which Exchange and SQL log truncations (forced or scheduled) an edition permits.
    /// </summary>
    [DataContract(Name = "logTruncationLimitations", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LogTruncationLimitations
    {
        /// <summary>
        /// Whether the edition limits this at all.
        /// </summary>
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        [DataMember(Name = "isForceExchangeLogTruncationPermitted")]
        public bool IsForceExchangeLogTruncationPermitted { get; set; }

        [DataMember(Name = "isScheduledExchangeLogTruncationPermitted")]
        public bool IsScheduledExchangeLogTruncationPermitted { get; set; }

        [DataMember(Name = "isForceSqlLogTruncationPermitted")]
        public bool IsForceSqlLogTruncationPermitted { get; set; }

        [DataMember(Name = "isScheduledSqlLogTruncationPermitted")]
        public bool IsScheduledSqlLogTruncationPermitted { get; set; }

        public bool IsEnabled()
        {
            return Enabled;
        }
    }
}
