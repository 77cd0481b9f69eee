/*
 * Names each reason a volume image can be locked as its own bit in a 64-bit flags enum, so one
 * lock can hold several purposes OR-ed together. Read | Write is 1 | 2 = 3, and ExclusiveLock
 * alone is 1 << 10 = 1024. Thirty purposes use bits 0 to 29, and bits 30 to 63 have no name.
 */
namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Why a volume image is locked; a lock holds one or more purposes.
    /// </summary>
    [Flags]
    [DataContract]
    public enum VolumeImageLockPurposeFlags : long
    {
        /// <summary>
        /// Zero has no bits, so HasFlag(None) is true for every value; test for None with equality
        /// instead.
        /// </summary>
        [EnumMember]
        None = 0,

        [EnumMember]
        Read = 1L << 0,

        [EnumMember]
        Write = 1L << 1,

        [EnumMember]
        ReadOnly = 1L << 2,

        [EnumMember]
        ReadOperation = 1L << 3,

        [EnumMember]
        BackupRead = 1L << 4,

        [EnumMember]
        LockedForRead = 1L << 5,

        [EnumMember]
        LockedForMetadataRead = 1L << 6,

        [EnumMember]
        LockedForWrite = 1L << 7,

        [EnumMember]
        LockedForReplacingIndex = 1L << 8,

        [EnumMember]
        LockedForVirtualDisk = 1L << 9,

        [EnumMember]
        ExclusiveLock = 1L << 10,

        [EnumMember]
        IgnoreOperationBlock = 1L << 11,

        [EnumMember]
        Copy = 1L << 12,

        [EnumMember]
        Exchange = 1L << 13,

        [EnumMember]
        Export = 1L << 14,

        [EnumMember]
        Manual = 1L << 15,

        [EnumMember]
        Metadata = 1L << 16,

        [EnumMember]
        Migration = 1L << 17,

        [EnumMember]
        RelativesMigration = 1L << 18,

        [EnumMember]
        O3E = 1L << 19,

        [EnumMember]
        RawImageBrowsing = 1L << 20,

        [EnumMember]
        Rollup = 1L << 21,

        [EnumMember]
        Service = 1L << 22,

        [EnumMember]
        Transfer = 1L << 23,

        [EnumMember]
        UserIsListening = 1L << 24,

        [EnumMember]
        VolumeImageTransferOperation = 1L << 25,

        [EnumMember]
        ReplicationTridentMergeWriteLock = 1L << 26,

        [EnumMember]
        RestoreIncrementalWriteLock = 1L << 27,

        [EnumMember]
        RestoreVirtualMachineWriteLock = 1L << 28,

        [EnumMember]
        RestoreVirtualStandbyWriteLock = 1L << 29,

        /// <summary>
        /// Minus one sets all 64 bits, the unnamed ones included, so (value &amp; All) == value for
        /// any value.
        /// </summary>
        [EnumMember]
        All = -1L
    }
}
