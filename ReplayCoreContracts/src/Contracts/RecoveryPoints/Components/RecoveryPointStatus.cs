/*
 * Bit flags for the status of a recovery point. Each member is a distinct power of two, so several
 * can be set at once, e.g. Complete | Protected is 2 + 16 = 18.
 */
namespace Replay.Core.Contracts.RecoveryPoints.Components
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The status of a recovery point, accumulated from its volume images.
    /// </summary>
    [Flags]
    [DataContract]
    public enum RecoveryPointStatus : int
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        Created = 1 << 0,

        [EnumMember]
        Complete = 1 << 1,

        [EnumMember]
        Incomplete = 1 << 2,

        [EnumMember]
        Incremental = 1 << 3,

        [EnumMember]
        Protected = 1 << 4,

        [EnumMember]
        Unprotected = 1 << 5,

        [EnumMember]
        Orphaned = 1 << 6,

        [EnumMember]
        Corrupted = 1 << 7,

        [EnumMember]
        ConsistencyCheckInProgress = 1 << 8,

        /// <summary>
        /// This is the highest bit, 1 &lt;&lt; 9 = 512; None (0) has no bit set.
        /// </summary>
        [EnumMember]
        Unknown = 1 << 9
    }
}
