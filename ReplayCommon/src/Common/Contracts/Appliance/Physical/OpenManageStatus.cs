using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Physical
{
    /// <summary>
    /// The status the server's hardware management software gives a component (as its object status values number them).
    /// </summary>
    [DataContract(Name = "openManageStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum OpenManageStatus
    {
        [EnumMember]
        Unknown = 0,

        [EnumMember]
        Other = 1,

        [EnumMember]
        Good = 2,

        [EnumMember]
        NonCritical = 3,

        [EnumMember]
        Critical = 4,

        [EnumMember]
        NonRecoverable = 5
    }
}
