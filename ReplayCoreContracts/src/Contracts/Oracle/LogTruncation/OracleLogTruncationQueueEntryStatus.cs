using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Oracle.LogTruncation
{
    [DataContract(Name = "oracleLogTruncationQueueEntryStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum OracleLogTruncationQueueEntryStatus
    {
        [EnumMember]
        Queued,

        [EnumMember]
        InQueue,

        [EnumMember]
        Waiting,

        [EnumMember]
        Running,

        [EnumMember]
        InProgress,

        [EnumMember]
        Succeeded,

        [EnumMember]
        Canceled,

        [EnumMember]
        Failed
    }
}
