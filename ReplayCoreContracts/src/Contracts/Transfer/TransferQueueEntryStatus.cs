/*
 * Queue entry states serialized by name; members number from 0 upward in declaration order, except
 * Canceled, which repeats Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Transfer
{
    [DataContract(Name = "transferQueueEntryStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum TransferQueueEntryStatus
    {
        [EnumMember]
        InQueue,

        [EnumMember]
        Queued,

        [EnumMember]
        Blocked,

        [EnumMember]
        Prepared,

        [EnumMember]
        Running,

        [EnumMember]
        InProgress,

        [EnumMember]
        Processed,

        [EnumMember]
        Succeeded,

        [EnumMember]
        Completed,

        [EnumMember]
        Failed,

        [EnumMember]
        Cancelled,

        /// <summary>
        /// Canceled is a second name for Cancelled's number, so a status set through either name
        /// equals both, and the type has eleven distinct values.
        /// </summary>
        [EnumMember]
        Canceled = Cancelled
    }
}
