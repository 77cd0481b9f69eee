using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Oracle.LogTruncation
{
    [DataContract(Name = "oracleLogTruncationQueueEntryStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum OracleLogTruncationQueueEntryStatus
    {
        [EnumMember]
        Queued,

        [EnumMember]
        InProgress,

        [EnumMember]
        Succeeded,

        [EnumMember]
        Canceled,

        [EnumMember]
        Failed,

        // Other names of the same states (the queue service and the entries name them differently).
        InQueue = Queued,
        Waiting = Queued,
        Running = InProgress
    }
}
