using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Exchange.ChecksumChecks
{
    [DataContract(Name = "checksumCheckQueueEntryStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum ChecksumCheckQueueEntryStatus
    {
        [EnumMember]
        Queued,

        [EnumMember]
        Processing,

        [EnumMember]
        Completed,

        [EnumMember]
        Cancelled,

        [EnumMember]
        Failed,

        // Other names of the same states (the queue service and the entries name them differently).
        Waiting = Queued
    }
}
