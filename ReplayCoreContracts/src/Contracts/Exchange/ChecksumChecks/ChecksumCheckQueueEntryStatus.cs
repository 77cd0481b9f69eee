using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Exchange.ChecksumChecks
{
    [DataContract(Name = "checksumCheckQueueEntryStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum ChecksumCheckQueueEntryStatus
    {
        [EnumMember]
        Queued,

        [EnumMember]
        Waiting,

        [EnumMember]
        Processing,

        [EnumMember]
        Completed,

        [EnumMember]
        Cancelled,

        [EnumMember]
        Failed
    }
}
