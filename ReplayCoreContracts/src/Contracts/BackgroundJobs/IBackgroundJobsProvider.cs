using System;
using System.Collections.Generic;

namespace Replay.Core.Contracts.BackgroundJobs
{
    /// <summary>
    /// Gives the jobs the core runs now and the infos of those it finished lately.
    /// </summary>
    public interface IBackgroundJobsProvider
    {
        /// <summary>
        /// Jobs that are queued or running.
        /// </summary>
        ICollection<IBackgroundJob> ActiveJobs { get; }

        /// <summary>
        /// Infos of active and recently completed jobs.
        /// </summary>
        ICollection<BackgroundJobInfo> AllJobsInfo { get; }

        /// <summary>
        /// Infos of recently completed jobs.
        /// </summary>
        ICollection<BackgroundJobInfo> CompletedJobsInfo { get; }

        IEnumerable<IBackgroundJob> RunningJobs { get; }

        IEnumerable<IBackgroundJob> GetRunningJobs();

        IEnumerable<T> GetRunningJobs<T>();

        IEnumerable<T> GetRunningJobs<T>(Guid agentId);

        IList<T> GetActiveJobs<T>();

        IList<T> GetActiveJobs<T>(Guid agentId);

        IBackgroundJob FindById(Guid id, bool considerChildJobs = false);

        BackgroundJobInfo GetInfoById(Guid id, bool withSummary = true);
    }
}
