namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// When the checks and log truncations of the applications of an agent last ran, as its recovery points tell.
    /// </summary>
    [DataContract]
    public class AgentRecoveryPointsDetails
    {
        [DataMember]
        public DateTime? LastExchangeChecksumCheck { get; set; }

        [DataMember]
        public DateTime? LastExchangeMountabilityCheck { get; set; }

        [DataMember]
        public DateTime? LastExchangeLogTruncation { get; set; }

        [DataMember]
        public DateTime? LastSqlAttachabilityCheck { get; set; }

        [DataMember]
        public DateTime? LastSqlLogTruncation { get; set; }

        [DataMember]
        public DateTime? LastOracleIntegrityCheck { get; set; }

        [DataMember]
        public DateTime? LastOracleLogTruncation { get; set; }
    }
}
