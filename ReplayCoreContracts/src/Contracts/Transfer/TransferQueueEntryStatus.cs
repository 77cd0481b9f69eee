using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer
{
    [DataContract]
    public enum TransferQueueEntryStatus
    {
        [EnumMember]
        InQueue,

        [EnumMember]
        Prepared,

        [EnumMember]
        Running,

        [EnumMember]
        InProgress,

        [EnumMember]
        Processed,

        [EnumMember]
        Completed,

        [EnumMember]
        Failed,

        [EnumMember]
        Cancelled,

        [EnumMember]
        Canceled,

        [EnumMember]
        Blocked,

        [EnumMember]
        Queued,

        [EnumMember]
        Succeeded
    }
}
