/*
 * Asks for a metadata update job: a job id, volume image metadata entries (an id and a header
 * each) and the replicated machine the entries belong to.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "startMetadataUpdateRequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class StartMetadataUpdateRequest
    {
        [DataMember(Name = "jobId")]
        public Guid JobId { get; set; }

        /// <summary>
        /// The class does not create this list, so it is null until set.
        /// </summary>
        [DataMember(Name = "metadataInfoCollection")]
        public ReplicatedVolumeImageMetadataInfoCollection MetadataInfoCollection { get; set; }

        [DataMember(Name = "agentInfo")]
        public RemoteReplicatedAgentInfo AgentInfo { get; set; }
    }
}
