/*
 * Flag values for mounting a recovery point, combined bitwise.
 */
namespace Replay.Common.Contracts.Mounts
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// How a recovery point is mounted.
    /// </summary>
    [Flags]
    [DataContract]
    public enum MountType
    {
        /// <summary>
        /// Zero means no flag is set, so a plain read mount has no bits. HasFlag(Read) is true for
        /// every value.
        /// </summary>
        [EnumMember]
        Read = 0,

        /// <summary>
        /// The set flags are separate powers of two starting at 4.
        /// </summary>
        [EnumMember]
        Folder = 4,

        [EnumMember]
        DriveLetter = 8,

        [EnumMember]
        MountPoint = 16,

        [EnumMember]
        FullVolume = 32,

        [EnumMember]
        HybridVolumeRolling = 64,

        [EnumMember]
        RollForward = 128,

        [EnumMember]
        CloudFolder = 256,

        [EnumMember]
        CloudDriveLetter = 512,

        [EnumMember]
        CloudMountPoint = 1024
    }
}
