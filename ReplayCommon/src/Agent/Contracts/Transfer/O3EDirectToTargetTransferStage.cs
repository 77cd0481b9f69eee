using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.Transfer
{
    [DataContract]
    public enum O3EDirectToTargetTransferStage
    {
        [EnumMember]
        PreparingAgentData,

        [EnumMember]
        TransferringData,

        [EnumMember]
        Cancelling,

        [EnumMember]
        Completed
    }
}
