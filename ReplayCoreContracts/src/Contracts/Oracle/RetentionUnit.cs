using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Oracle
{
    /// <summary>
    /// The unit of the retention period of Oracle archive logs (how old a log must be before truncation deletes it).
    /// </summary>
    [DataContract(Name = "oracleRetentionUnit", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum RetentionUnit
    {
        [EnumMember]
        Days = 0,

        [EnumMember]
        Weeks = 1,

        [EnumMember]
        Months = 2,

        [EnumMember]
        Years = 3
    }
}
