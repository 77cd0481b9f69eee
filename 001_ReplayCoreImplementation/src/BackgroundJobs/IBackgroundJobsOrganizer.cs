/*
 * Holds background jobs and child jobs as they are added, and removes completed jobs older than a
 * given time. Jobs matching a predicate can be paused or cancelled. PauseWhere takes a timeout and
 * returns an IDisposable, and CancelWhere runs asynchronously.
 */
using Replay.Core.Contracts.BackgroundJobs;
using System;
using System.Threading.Tasks;


namespace Replay.Core.Implementation.BackgroundJobs
{
    public interface IBackgroundJobsOrganizer : IBackgroundJobsProvider, IDisposable
    {
        void Add(IBackgroundJob job);
        void AddChildJob(IChildBackgroundJob childBackgroundJob);
        void RemoveCompletedOlderThen(DateTime olderThan);
        IDisposable PauseWhere(IJobPredicate jobPredicate, int timeout); 
        Task CancelWhere(IJobPredicate jobPredicate);
        void OnJobInfoPersistedToStorage(Guid jobId);
    }
}
