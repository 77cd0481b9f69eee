/*
 * Ways to move a queue entry's priority, the argument of ITransferQueueEntry.ChangePriority;
 * EnumMember without a value serializes each member under its own name in contract
 * priorityChangeType.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Transfer
{
    [DataContract(Name = "priorityChangeType", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum PriorityChangeType
    {
        [EnumMember]
        Default,

        [EnumMember]
        Up,

        [EnumMember]
        Down,

        [EnumMember]
        Top,

        [EnumMember]
        Bottom,

        [EnumMember]
        ForNewRunningEntry
    }
}
