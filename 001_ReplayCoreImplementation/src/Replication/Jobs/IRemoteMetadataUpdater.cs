using System.Collections.Generic;
using System.Threading.Tasks;

using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Implementation.Replication.Jobs
{
    /// <summary>
    /// Applies the agent settings and volume image metadata that the source Core sent to a replicated agent.
    /// </summary>
    public interface IRemoteMetadataUpdater
    {
        BackgroundJobInfo Status { get; }

        Task StartRemoteMetadataUpdate(
            IRemoteReplicatedMasterAgent remoteMasterAgent,
            ICollection<ReplicatedVolumeImageMetadataInfo> replicatedVolumeImageMetadata,
            RemoteReplicatedAgentInfo agentInfo);

        void Cancel();
    }
}
