/*
 * Couples a scheduler switch with a schedule; a new policy, as RemoteSlaveCoreConfiguration
 * creates it, has the switch off and Schedule null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "replicationPolicy", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationPolicy
    {
        [DataMember(Name = "isSchedulerEnabled")]
        public bool IsSchedulerEnabled { get; set; }

        [DataMember(Name = "schedule")]
        public ReplicationSchedule Schedule { get; set; }
    }
}
