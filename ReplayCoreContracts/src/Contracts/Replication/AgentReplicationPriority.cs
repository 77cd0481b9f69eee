/*
 * Five replication priorities that serialize by name; they have no explicit values, so they run
 * from Lowest = 0 up to Highest = 4.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [DataContract(Name = "agentReplicationPriority", Namespace = "http://ralridor.com/management/api/2010/05")]
    public enum AgentReplicationPriority
    {
        /// <summary>
        /// Being zero, Lowest is the value an unset field gets.
        /// </summary>
        [EnumMember]
        Lowest,
        [EnumMember]
        Low,
        [EnumMember]
        Normal,
        [EnumMember]
        High,
        [EnumMember]
        Highest
    }
}
