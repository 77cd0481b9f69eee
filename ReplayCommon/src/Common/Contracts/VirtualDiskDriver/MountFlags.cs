namespace Replay.Common.Contracts.VirtualDiskDriver
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Options of a mount of a volume image through the virtual disk driver.
    /// </summary>
    [Flags]
    [DataContract]
    public enum MountFlags : int
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        ReadOnly = 1 << 0,

        [EnumMember]
        ReadWrite = 1 << 1,

        [EnumMember]
        Writable = 1 << 2,

        [EnumMember]
        WritablePrevious = 1 << 3,

        [EnumMember]
        Filesystem = 1 << 4,

        [EnumMember]
        Simple = 1 << 5,

        [EnumMember]
        NoChecksum = 1 << 6,

        [EnumMember]
        NoRecoverySnapshot = 1 << 7,

        [EnumMember]
        DisableRecoverySnapshots = 1 << 8,

        [EnumMember]
        NoStorageLocation = 1 << 9,

        [EnumMember]
        CreateStorageLocationIfNotExist = 1 << 10,

        [EnumMember]
        UseCommonVStorLocationParentPath = 1 << 11,

        [EnumMember]
        NonExclusiveMount = 1 << 12,

        [EnumMember]
        ReadKeepAlive = 1 << 13,

        [EnumMember]
        RetrieveWrittenTo = 1 << 14,

        [EnumMember]
        RollForward = 1 << 15,

        [EnumMember]
        DeltaRollback = 1 << 16,

        [EnumMember]
        LocalVolumeMount = 1 << 17,

        [EnumMember]
        IsCloudMount = 1 << 18,

        [EnumMember]
        MountCloud = 1 << 19,

        /// <summary>
        /// Set by the driver on a mount it presents at a drive letter.
        /// </summary>
        [EnumMember]
        IsClassicMount = 1 << 20,

        /// <summary>
        /// Set by the driver on a mount it presents at a folder.
        /// </summary>
        [EnumMember]
        IsEuFolder = 1 << 21,

        [EnumMember]
        Default = None
    }
}
