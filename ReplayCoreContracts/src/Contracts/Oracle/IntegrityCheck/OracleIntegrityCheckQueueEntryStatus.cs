using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Oracle.IntegrityCheck
{
    [DataContract(Name = "oracleIntegrityCheckQueueEntryStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum OracleIntegrityCheckQueueEntryStatus
    {
        [EnumMember]
        Enqueued,

        [EnumMember]
        InQueue,

        [EnumMember]
        Running,

        [EnumMember]
        Completed,

        [EnumMember]
        Cancelled,

        [EnumMember]
        Failed
    }
}
