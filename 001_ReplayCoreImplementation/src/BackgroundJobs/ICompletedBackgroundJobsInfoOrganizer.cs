using System;
using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// Represents an entity responsible for organizing completed background jobs' info
    /// </summary>
    public interface ICompletedBackgroundJobsInfoOrganizer
    {
        /// <summary>
        /// Gets all jobs' info.
        /// </summary>
        /// <value>
        /// All jobs info.
        /// </value>
        IEnumerable<BackgroundJobInfo> AllJobsInfo { get; }

        /// <summary>
        /// Finds the job info by identifier.
        /// </summary>
        /// <param name="id">The unique identifier of the job to search for.</param>
        /// <param name="considerChildJobs">If set to <c>true</c> then child jobs will also be considered in the search.</param>
        /// <returns>The job info with the specified identifier, if found; otherwise, <c>null</c>.</returns>
        BackgroundJobInfo FindById( Guid id, bool considerChildJobs = false );

        /// <summary>
        /// Adds the specified job info.
        /// </summary>
        /// <param name="jobInfo">The job info.</param>
        void Add( BackgroundJobInfo jobInfo );

        /// <summary>
        /// Removes the entries that are older than the provided time.
        /// </summary>
        /// <param name="time">The time.</param>
        void RemoveOlderThan( DateTime time );

        /// <summary>
        /// Adds a child job to its parent. Children of the child will be moved to the parent.
        /// </summary>
        /// <param name="childBackgroundJob">The child background job.</param>
        void AddChildJob( BackgroundJobInfo childBackgroundJob );

        /// <summary>
        /// Removes job by identifier.
        /// </summary>
        /// <param name="jobId">The job identifier.</param>
        void RemoveById( Guid jobId );
    }
}
