using System.Collections.Generic;

using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Implementation.Replication.Jobs
{
    /// <summary>
    /// Applies the agent settings and volume image metadata that the source Core sent.
    /// </summary>
    public class RemoteReplicationUpdateMetadataJobRequest : RemoteReplicationChildJobRequest
    {
        public RemoteReplicatedAgentInfo AgentInfo { get; set; }

        public IEnumerable<ReplicatedVolumeImageMetadataInfo> MetadataInfo { get; set; }
    }
}
