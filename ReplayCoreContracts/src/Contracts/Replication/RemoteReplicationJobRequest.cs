using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "remoteReplicationJobRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteReplicationJobRequest
    {

        [DataMember(Name = "agentIds")]
        public List<Guid> AgentIds { get; set; }

        [DataMember(Name = "remoteMasterCoreId")]
        public Guid RemoteMasterCoreId { get; set; }

        [DataMember(Name = "remoteReplicationSyncJobTimeout")]
        public TimeSpan RemoteReplicationSyncJobTimeout { get; set; }
    }
}
