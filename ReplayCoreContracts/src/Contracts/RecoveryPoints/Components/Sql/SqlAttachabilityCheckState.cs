namespace Replay.Core.Contracts.RecoveryPoints.Components.Sql
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The outcome of the attachability check of a SQL database.
    /// </summary>
    [DataContract]
    public enum SqlAttachabilityCheckState
    {
        [EnumMember]
        NotChecked = 0,

        [EnumMember]
        Passed = 1,

        [EnumMember]
        Failed = 2,

        [EnumMember]
        MountFailed = 3
    }
}
