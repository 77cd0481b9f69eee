/*
 * The steps of an attachability check, numbered 0 to 3 in declaration order, so an unset State
 * reads NotStarted.
 */
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Sql
{
    [DataContract(Name = "attachabilityCheckState", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum AttachabilityCheckState
    {
        [EnumMember]
        NotStarted,

        [EnumMember]
        Running,

        [EnumMember]
        InProgress,

        [EnumMember]
        Finished
    }
}
