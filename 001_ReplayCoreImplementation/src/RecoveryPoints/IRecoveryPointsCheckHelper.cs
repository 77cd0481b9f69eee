/*
 * Before a check job runs, adjusts the desired check targets for an agent and its volume images,
 * and returns the targets to use.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;

namespace Replay.Core.Implementation.RecoveryPoints
{
    public interface IRecoveryPointsCheckHelper
    {
        RecoveryPointsCheckTargets AdjustRecoveryPointsCheckTargetsBeforeRunningJob(Guid agentId, IEnumerable<IVolumeImage> volumeImages, RecoveryPointsCheckTargets desiredTargets);
    }
}
