namespace Replay.Core.Contracts.RecoveryPoints.Checks
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// How a read check of a repository goes about it.
    /// </summary>
    [DataContract]
    public enum ReadCheckMode
    {
        [EnumMember]
        Normal = 0,

        /// <summary>
        /// Checks the data against the checksums computed in software.
        /// </summary>
        [EnumMember]
        BySoftwareChecksum = 1,

        /// <summary>
        /// Checks every recovery point, not only the newest ones.
        /// </summary>
        [EnumMember]
        CheckAllRps = 2,

        /// <summary>
        /// Stops at the first bad image.
        /// </summary>
        [EnumMember]
        AbortOnBadImage = 3,

        /// <summary>
        /// Goes on past bad images.
        /// </summary>
        [EnumMember]
        IgnoreBadImages = 4,

        /// <summary>
        /// Lists the files whose data is broken.
        /// </summary>
        [EnumMember]
        FindBrokenFiles = 5
    }
}
