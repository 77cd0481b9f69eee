using Replay.Core.Contracts.BackgroundJobs;
using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// Represents a back ground job organizer.
    /// </summary>
    public interface IActiveBackgroundJobsOrganizer
    {
        /// <summary>
        /// Gets all jobs.
        /// </summary>
        /// <value>All jobs.</value>
        IEnumerable<IBackgroundJob> AllJobs { get; }

        /// <summary>
        /// Gets all jobs' info.
        /// </summary>
        /// <value>
        /// All jobs info.
        /// </value>
        IEnumerable<BackgroundJobInfo> AllJobsInfo { get; }

        /// <summary>
        /// Gets the running jobs.
        /// </summary>
        /// <value>The running jobs.</value>
        IEnumerable<IBackgroundJob> RunningJobs { get; }

        /// <summary>
        /// Finds the job by identifier.
        /// </summary>
        /// <param name="id">The unique identifier of the job to search for.</param>
        /// <param name="considerChildJobs">If set to <c>true</c> then child jobs will also be considered in the search.</param>
        /// <returns>The job with the specified identifier, if found; otherwise, <c>null</c>.</returns>
        IBackgroundJob FindById(Guid id, bool considerChildJobs = false);

        /// <summary>
        /// Adds as pending.
        /// </summary>
        /// <param name="job">The job.</param>
        void AddAsPending(IBackgroundJob job);

        /// <summary>
        /// Moves the job to running collection.
        /// </summary>
        /// <param name="job">The job.</param>
        void MoveToRunning(IBackgroundJob job);

        /// <summary>
        /// Removes job by reference.
        /// </summary>
        /// <param name="job">The job.</param>
        /// <returns>The info of the removed job.</returns>
        BackgroundJobInfo Remove(IBackgroundJob job);

        /// <summary>
        /// Adds a child job to its parent. Children of the child will be moved to the parent.
        /// </summary>
        /// <param name="childBackgroundJob">The child background job.</param>
        void AddChildJob(IChildBackgroundJob childBackgroundJob);

        /// <summary>
        /// Removes the child job and its children will be moved to its parent.
        /// </summary>
        /// <param name="childBackgroundJob">The child background job.</param>
        /// <returns>The child background job info.</returns>
        BackgroundJobInfo RemoveChildJob(IChildBackgroundJob childBackgroundJob);
    }
}
