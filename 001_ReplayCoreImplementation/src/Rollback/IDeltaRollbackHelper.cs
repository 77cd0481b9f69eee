using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Replay.Agent.Contracts.CoreCallback;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.Rollback;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.Rollback
{
    /// <summary>
    /// Decides whether a restore may write only the blocks that changed on the target volume since
    /// the recovery point, instead of the whole volume.
    /// </summary>
    public interface IDeltaRollbackHelper
    {
        bool IsEligibleForRollForward(IVolumeImage volumeImage, VolumeName targetVolumeName, AgentMetadata targetAgentMetadata);

        bool IsEligibleForDeltaRollback(IVolumeImage volumeImage, VolumeName targetVolumeName, AgentMetadata targetAgentMetadata);

        uint GetStartEpochNumberForDeltaRollback(IVolumeImage volumeImage, VolumeName targetVolume, AgentMetadata targetAgentMetadata);

        uint GetStartEpochNumberForRollForward(IVolumeImage volumeImage, VolumeName targetVolume, AgentMetadata targetAgentMetadata);
    }
}
