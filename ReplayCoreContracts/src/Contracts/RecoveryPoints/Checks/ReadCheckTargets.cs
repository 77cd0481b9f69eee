namespace Replay.Core.Contracts.RecoveryPoints.Checks
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// What a read check of a repository reads: the records' metadata (Metadata, also named Keys) or their
    /// data (RawData, also named Data); the volume images and their snapshots are read for both.
    /// </summary>
    [Flags]
    [DataContract]
    public enum ReadCheckTargets
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        VolumeImages = Keys | Data,

        [EnumMember]
        Snapshots = Keys | Data,

        [EnumMember]
        Metadata = 4,

        [EnumMember]
        Keys = Metadata,

        [EnumMember]
        Data = RawData,

        [EnumMember]
        RawData = 32
    }
}
