using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer
{
    [DataContract]
    [Flags]
    public enum TargetComponentTypes
    {
        [EnumMember]
        None,

        [EnumMember]
        Exchange,

        [EnumMember]
        Sql
    }
}
