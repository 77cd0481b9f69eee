/*
 * A child background job that calculates its own total work on request.
 */
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.RecoveryPoints.Checks
{
    public interface IAgentVolumesReadCheckJob : IChildBackgroundJob
    {
        void CalculateTotalWork();
    }
}
