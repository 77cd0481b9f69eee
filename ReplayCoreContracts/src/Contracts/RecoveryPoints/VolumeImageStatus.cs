namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The status of a volume image within its chain.
    /// </summary>
    [Flags]
    [DataContract]
    public enum VolumeImageStatus : int
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        Success = 1 << 0,

        [EnumMember]
        BaseImage = 1 << 1,

        [EnumMember]
        OrphanImage = 1 << 2,

        [EnumMember]
        ParentNotFound = 1 << 3
    }
}
