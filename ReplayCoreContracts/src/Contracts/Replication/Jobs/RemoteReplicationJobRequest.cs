/*
 * Carries what a background job needs to replicate from a remote master Core: which master it is,
 * how long a sync may run, the job's own info and the replication mode.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.Jobs
{
    [Serializable]
    [DataContract(Name = "remoteReplicationJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteReplicationJobRequest : BackgroundJobRequest
    {
        /// <summary>
        /// Guid.Empty unless set, because Guid is a value type.
        /// </summary>
        [DataMember(Name = "remoteMasterCoreId")]
        public Guid RemoteMasterCoreId { get; set; }

        [DataMember(Name = "remoteReplicationSyncJobTimeout")]
        public TimeSpan RemoteReplicationSyncJobTimeout { get; set; }

        [DataMember(Name = "backgroundJobInfo")]
        public BackgroundJobInfo BackgroundJobInfo { get; set; }

        [DataMember(Name = "replicationMode")]
        public ReplicationMode ReplicationMode { get; set; }
    }
}
