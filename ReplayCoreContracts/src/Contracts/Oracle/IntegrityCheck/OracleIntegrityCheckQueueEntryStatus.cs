using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Oracle.IntegrityCheck
{
    [DataContract(Name = "oracleIntegrityCheckQueueEntryStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum OracleIntegrityCheckQueueEntryStatus
    {
        [EnumMember]
        Enqueued,

        [EnumMember]
        Running,

        [EnumMember]
        Completed,

        [EnumMember]
        Cancelled,

        [EnumMember]
        Failed,

        // Other names of the same states (the queue service and the entries name them differently).
        InQueue = Enqueued
    }
}
