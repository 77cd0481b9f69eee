/*
 * Names the nightly jobs of the Core as a data contract enum. Unknown (0) is the value an unset
 * field holds, and the alias names share their number with a member that carries EnumMember.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.NightlyJobs
{
    /// <summary>
    /// The jobs that the Core runs each night; some go by two names.
    /// </summary>
    [DataContract(Name = "nightlyJobId", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum NightlyJobId
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        AttachabilityCheck = 1,
        /// <summary>
        /// The aliases carry no EnumMember, so they are not part of the contract. A value set
        /// through AttachabilityTest or SqlAttachabilityCheck serializes under the marked name,
        /// AttachabilityCheck, because all three are 1.
        /// </summary>
        AttachabilityTest = AttachabilityCheck,
        SqlAttachabilityCheck = AttachabilityCheck,

        [EnumMember]
        LogTruncationForSql = 2,
        SqlLogTruncation = LogTruncationForSql,

        [EnumMember]
        LogTruncationForExchange = 3,

        [EnumMember]
        ExchangeChecksumCheckJob = 4,

        [EnumMember]
        RecoveryPointsCheck = 5,

        [EnumMember]
        AgentsIntegrityCheck = 6,

        [EnumMember]
        AgentsRetentionPoliciesEnforcement = 7,

        [EnumMember]
        AgentRecoveryPointsCleanup = 8,

        [EnumMember]
        DeferredDelete = 9,

        [EnumMember]
        HypervOrphanedRegistryClean = 10,

        [EnumMember]
        LogTruncation = 11
    }
}
