using Replay.Core.Contracts.BackgroundJobs;
namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// Represents a repository with rules with jobs compatibility instances.
    /// </summary>
    public interface IBackgroundJobsCompatibilityRulesStorage
    {
        /// <summary>
        /// Selects the compatibility information for the specified jobs.
        /// </summary>
        /// <param name="pendingJob">The pending job.</param>
        /// <param name="runningJob">The running job.</param>
        /// <returns>The compatibility information for the specified jobs.</returns>
        JobsCompatibilityInfo SelectJobsCompatibilityInfo( IBackgroundJob pendingJob, IBackgroundJob runningJob );
    }
}
