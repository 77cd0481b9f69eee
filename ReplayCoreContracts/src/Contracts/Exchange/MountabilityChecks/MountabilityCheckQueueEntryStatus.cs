/*
 * States of a mountability queue entry. Completed, Cancelled and Failed are end states, and all
 * members serialize by name.
 */
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Exchange.MountabilityChecks
{
    [DataContract(Name = "mountabilityCheckQueueEntryStatus", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum MountabilityCheckQueueEntryStatus
    {
        [EnumMember]
        Pending,

        [EnumMember]
        Running,

        [EnumMember]
        Completed,

        [EnumMember]
        Cancelled,

        [EnumMember]
        Failed
    }
}
