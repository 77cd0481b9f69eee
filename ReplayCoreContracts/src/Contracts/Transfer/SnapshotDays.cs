using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer
{
    [DataContract]
    [Flags]
    public enum SnapshotDays
    {
        [EnumMember]
        None,

        [EnumMember]
        Sunday,

        [EnumMember]
        Monday,

        [EnumMember]
        Tuesday,

        [EnumMember]
        Wednesday,

        [EnumMember]
        Thursday,

        [EnumMember]
        Friday,

        [EnumMember]
        Saturday
    }
}
