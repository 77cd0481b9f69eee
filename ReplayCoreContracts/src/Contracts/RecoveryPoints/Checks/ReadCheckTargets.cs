namespace Replay.Core.Contracts.RecoveryPoints.Checks
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// What a read check of a repository reads.
    /// </summary>
    [Flags]
    [DataContract]
    public enum ReadCheckTargets
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        VolumeImages = 1,

        [EnumMember]
        Snapshots = 2,

        [EnumMember]
        Metadata = 4,

        [EnumMember]
        Keys = 8,

        [EnumMember]
        Data = 16,

        [EnumMember]
        RawData = 32
    }
}
