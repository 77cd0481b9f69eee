/*
 * Stages of an O3E direct-to-target transfer; EnumMember without a Value sends each member's name,
 * so renaming a member changes what peers receive.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Agent.Contracts.Transfer
{
    [DataContract(Name = "o3EDirectToTargetTransferStage", Namespace = "http://ralridor.com/management/api/2010/05")]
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
