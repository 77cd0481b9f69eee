namespace Replay.Core.Contracts.Replication
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// How volume images are replicated to the target Core.
    /// </summary>
    [Flags]
    [DataContract]
    public enum ReplicationMode
    {
        [EnumMember]
        Old = 0,

        /// <summary>
        /// Not replicated (a transfer from the protected machine); the same value as Old.
        /// </summary>
        None = Old,

        [EnumMember]
        O3EOriginal = 1,

        [EnumMember]
        O3EDirect = 2,

        [EnumMember]
        FileReplication = 4,

        [EnumMember]
        OnlyReplicateUnreplicated = 8,

        [EnumMember]
        Automatic = 16
    }
}
