using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Events
{
    /// <summary>
    /// Where an event applies: the core itself, an agent, or the two ends of a replication.
    /// </summary>
    [Flags]
    [DataContract(Namespace = "http://replay.com/events")]
    public enum EventScope
    {
        [EnumMember]
        Local = 1,

        [EnumMember]
        Agent = 2,

        [EnumMember]
        Master = 4,

        [EnumMember]
        Slave = 8
    }
}
