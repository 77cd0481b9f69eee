namespace Replay.Core.Contracts.Rollup
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The unit of a period of the retention policy.
    /// </summary>
    [DataContract]
    public enum RetentionUnit
    {
        [EnumMember]
        Hours = 0,

        [EnumMember]
        Days = 1,

        [EnumMember]
        Weeks = 2,

        [EnumMember]
        Months = 3,

        [EnumMember]
        Years = 4
    }
}
