/*
 * Transfer phases serialized by name under transferPhase; with no explicit values, None is 0 and
 * each later member is one more in declaration order, so inserting a member shifts every later
 * number.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Transfer
{
    /// <summary>
    /// Where a transfer of a volume is.
    /// </summary>
    [DataContract(Name = "transferPhase", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum TransferPhase
    {
        [EnumMember]
        None,

        [EnumMember]
        TakingSnapshot,

        [EnumMember]
        ReadingChangedBlocks,

        [EnumMember]
        Transferring,

        [EnumMember]
        CreatingVolumeSnapshotFile,

        [EnumMember]
        Committing,

        [EnumMember]
        DeletingSnapshot
    }
}
