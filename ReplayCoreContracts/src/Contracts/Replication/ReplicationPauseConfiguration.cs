/*
 * Asks for replication to be paused or resumed; the two flags are independent members, so a
 * message can pause without asking that running jobs be cancelled.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "replicationPauseConfiguration", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class ReplicationPauseConfiguration
    {

        [DataMember(Name = "isPaused")]
        public bool IsPaused { get; set; }

        [DataMember(Name = "cancelRunningReplicationJobs")]
        public bool CancelRunningReplicationJobs { get; set; }
    }
}
