using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer
{
    [DataContract]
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
