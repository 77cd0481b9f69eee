/*
 * A child background job for repository volumes that calculates its own total work on request.
 */
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.RecoveryPoints.Checks
{
    public interface IRepositoryVolumesReadCheckJob : IChildBackgroundJob
    {
        void CalculateTotalWork();
    }
}
