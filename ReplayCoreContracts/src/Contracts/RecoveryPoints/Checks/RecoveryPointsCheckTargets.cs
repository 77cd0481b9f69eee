namespace Replay.Core.Contracts.RecoveryPoints.Checks
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// What a check of recovery points looks at.
    /// </summary>
    [Flags]
    [DataContract]
    public enum RecoveryPointsCheckTargets
    {
        [EnumMember]
        None = 0,

        /// <summary>
        /// Reads every block of the volume images.
        /// </summary>
        [EnumMember]
        CheckRead = 1,

        /// <summary>
        /// Verifies the checksums of the stored records.
        /// </summary>
        [EnumMember]
        CheckChecksum = 2,

        [EnumMember]
        CheckSum = 4,

        /// <summary>
        /// Checks the integrity of the chains of volume images.
        /// </summary>
        [EnumMember]
        Integrity = 8,

        /// <summary>
        /// Mounts the volumes of the recovery point.
        /// </summary>
        [EnumMember]
        MountVolume = 16,

        /// <summary>
        /// Runs chkdsk on the mounted volumes.
        /// </summary>
        [EnumMember]
        ExtendedCheckDisk = 32,

        /// <summary>
        /// Looks for orphaned volume images.
        /// </summary>
        [EnumMember]
        FindJunkVolumes = 64,

        /// <summary>
        /// Deletes the orphaned volume images found.
        /// </summary>
        [EnumMember]
        DeleteJunkVolumes = 128,

        /// <summary>
        /// Writes zeroes in place of blocks whose records are missing.
        /// </summary>
        [EnumMember]
        NullifyAbsentBlocks = 256
    }
}
