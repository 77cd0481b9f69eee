/*
 * Protection pause states; the bare DataContract gives the type's own name and a namespace derived
 * from its CLR namespace, and each member serializes by name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer
{
    [DataContract]
    public enum ProtectionPauseType
    {
        [EnumMember]
        None,

        [EnumMember]
        NotPaused,

        [EnumMember]
        Infinitely,

        [EnumMember]
        ForPeriod,

        [EnumMember]
        NoPause,

        [EnumMember]
        ProtectionPaused,

        [EnumMember]
        UntilTimePaused
    }
}
