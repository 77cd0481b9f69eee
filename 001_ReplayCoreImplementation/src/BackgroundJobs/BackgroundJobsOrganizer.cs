/*
 * Tracks background jobs through their life: Add records a job as pending and hooks its Starting
 * and Ended events, which move it to running and then into the completed infos, raising
 * JobCompleted. Every read copies the lists under one lock, so callers get snapshots they can
 * enumerate while jobs change. Child jobs are added and retired on their own path. Pausing hands
 * back a handle whose disposal resumes the same jobs, and cancelling returns a task that waits for
 * the started ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Logging;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.BackgroundJobs
{
    /// <summary>
    /// Keeps the active jobs (pending first, then running) and the infos of completed jobs. A job
    /// moves to the running list when it starts and to the completed list when it ends.
    /// </summary>
    public class BackgroundJobsOrganizer : IBackgroundJobsOrganizer
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Guards _activeJobs, _completedJobs and _pausedJobs; job methods and event handlers are
        /// called outside it.
        /// </summary>
        private readonly object _sync = new object();
        private readonly IActiveBackgroundJobsOrganizer _activeJobs;
        private readonly ICompletedBackgroundJobsInfoOrganizer _completedJobs;
        /// <summary>
        /// Jobs paused by PauseWhere and not yet resumed or ended; Resume only resumes jobs still
        /// listed here.
        /// </summary>
        private readonly List<IPausableBackgroundJob> _pausedJobs = new List<IPausableBackgroundJob>();
        private bool _disposed;

        public BackgroundJobsOrganizer(IActiveBackgroundJobsOrganizer activeJobs, ICompletedBackgroundJobsInfoOrganizer completedJobs)
        {
            _activeJobs = activeJobs;
            _completedJobs = completedJobs;
        }

        public event EventHandler<BackgroundJobEventArgs> JobCompleted;

        public ICollection<IBackgroundJob> ActiveJobs
        {
            get
            {
                lock (_sync)
                {
                    return _activeJobs.AllJobs.ToList();
                }
            }
        }

        public ICollection<BackgroundJobInfo> AllJobsInfo
        {
            get
            {
                lock (_sync)
                {
                    return _activeJobs.AllJobsInfo.Concat(_completedJobs.AllJobsInfo).ToList();
                }
            }
        }

        public ICollection<BackgroundJobInfo> CompletedJobsInfo
        {
            get
            {
                lock (_sync)
                {
                    return _completedJobs.AllJobsInfo.ToList();
                }
            }
        }

        public IEnumerable<IBackgroundJob> RunningJobs
        {
            get
            {
                lock (_sync)
                {
                    return _activeJobs.RunningJobs.ToList();
                }
            }
        }

        /// <summary>
        /// Jobs that wait for their turn, oldest first.
        /// </summary>
        public IEnumerable<IBackgroundJob> PendingJobs
        {
            get
            {
                lock (_sync)
                {
                    // Built first so each job's running check is a set lookup; a job counts as
                    // pending when it is active, not running and not done.
                    var running = new HashSet<Guid>(_activeJobs.RunningJobs.Select(j => j.Id));
                    return _activeJobs.AllJobs.Where(j => !running.Contains(j.Id) && !j.IsDone).OrderBy(j => j.CreationTime).ToList();
                }
            }
        }

        public IEnumerable<IBackgroundJob> GetRunningJobs()
        {
            return RunningJobs;
        }

        public IEnumerable<T> GetRunningJobs<T>()
        {
            return RunningJobs.OfType<T>().ToList();
        }

        public IEnumerable<T> GetRunningJobs<T>(Guid agentId)
        {
            return RunningJobs.Where(j => IsForAgent(j, agentId)).OfType<T>().ToList();
        }

        public IList<T> GetActiveJobs<T>()
        {
            return ActiveJobs.OfType<T>().ToList();
        }

        public IList<T> GetActiveJobs<T>(Guid agentId)
        {
            return ActiveJobs.Where(j => IsForAgent(j, agentId)).OfType<T>().ToList();
        }

        public IBackgroundJob FindById(Guid id, bool considerChildJobs = false)
        {
            lock (_sync)
            {
                return _activeJobs.FindById(id, considerChildJobs);
            }
        }

        /// <summary>
        /// The info of an active job, else of a completed one (from memory or the job history).
        /// Without summary the info of an active job is taken as is.
        /// </summary>
        public BackgroundJobInfo GetInfoById(Guid id, bool withSummary = true)
        {
            IBackgroundJob job;
            lock (_sync)
            {
                // Child jobs are searched as well, and the lock is released before SelectInfo runs
                // on the job.
                job = _activeJobs.FindById(id, true);
            }
            if (job != null)
            {
                return job.SelectInfo();
            }
            lock (_sync)
            {
                return _completedJobs.FindById(id, true);
            }
        }

        public void Add(IBackgroundJob job)
        {
            lock (_sync)
            {
                ThrowIfDisposed();
                _activeJobs.AddAsPending(job);
            }
            // Handlers are attached after the job is listed as pending; an event raised before
            // this point is not seen.
            job.Starting += OnJobStarting;
            job.Ended += OnJobEnded;
        }

        public void AddChildJob(IChildBackgroundJob childBackgroundJob)
        {
            lock (_sync)
            {
                _activeJobs.AddChildJob(childBackgroundJob);
            }
            childBackgroundJob.Ended += OnChildJobEnded;
        }

        public void RemoveCompletedOlderThen(DateTime olderThan)
        {
            lock (_sync)
            {
                _completedJobs.RemoveOlderThan(olderThan);
            }
        }

        /// <summary>
        /// Pauses the matching jobs that can pause; disposing the result resumes them. The jobs
        /// are asked to pause one after another within the timeout (milliseconds).
        /// </summary>
        public IDisposable PauseWhere(IJobPredicate jobPredicate, int timeout)
        {
            // Only active jobs that match the predicate and also implement IPausableBackgroundJob
            // are paused.
            var jobs = ActiveJobs.Where(jobPredicate.Is).OfType<IPausableBackgroundJob>().ToList();
            var pauseTask = Task.Factory.StartNew(() =>
            {
                foreach (var job in jobs)
                {
                    job.Pause();
                }
            });
            // A timeout only logs: the pausing task keeps running, and all matched jobs are still
            // recorded as paused, so the handle resumes them later. Example: 3 jobs and a 5000 ms
            // timeout where the second Pause blocks give a warning after 5 s, and the third job is
            // paused whenever the second call returns.
            if (!pauseTask.Wait(timeout))
            {
                _logger.Warn("Pausing {0} jobs did not finish within {1} ms", jobs.Count, timeout);
            }
            lock (_sync)
            {
                _pausedJobs.AddRange(jobs);
            }
            return new ResumeHandle(this, jobs);
        }

        /// <summary>
        /// Cancels the matching active jobs; the task ends when all of them are done.
        /// </summary>
        public Task CancelWhere(IJobPredicate jobPredicate)
        {
            var jobs = ActiveJobs.Where(jobPredicate.Is).ToList();
            var waits = new List<Task>();
            foreach (var job in jobs)
            {
                try
                {
                    // A started job that cannot be cancelled is left running but still waited for;
                    // a job not yet started is always cancelled.
                    if (job.IsCancelable || !job.HasStarted)
                    {
                        job.Cancel();
                    }
                }
                catch (Exception e)
                {
                    _logger.WarnException(e, "Failed to cancel job {0}", job.JobLoggingName);
                }
                if (job.Task != null && job.HasStarted)
                {
                    // The empty continuation ends however the job's task ends, faulted or
                    // cancelled included, so the returned task does not fault because of a job.
                    waits.Add(job.Task.ContinueWith(_ => { }));
                }
            }
            // With nothing started to wait for, an already completed task is returned.
            return waits.Any() ? Task.WhenAll(waits) : Task.FromResult(0);
        }

        public void OnJobInfoPersistedToStorage(Guid jobId)
        {
            lock (_sync)
            {
                // Once the completed info is saved to storage it is dropped from memory.
                _completedJobs.RemoveById(jobId);
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // Only Add checks this flag; the other members go on working after disposal.
                _disposed = true;
            }
        }

        private static bool IsForAgent(IBackgroundJob job, Guid agentId)
        {
            // A job without a request never matches an agent.
            return job.Request != null && job.Request.AgentIds.Contains(agentId);
        }

        private void OnJobStarting(object sender, BackgroundJobEventArgs e)
        {
            var job = (IBackgroundJob)sender;
            lock (_sync)
            {
                // Moves the job only if it is still active and not already running, so a repeated
                // Starting event changes nothing.
                if (_activeJobs.FindById(job.Id) != null && !_activeJobs.RunningJobs.Any(j => j.Id == job.Id))
                {
                    _activeJobs.MoveToRunning(job);
                }
            }
        }

        private void OnJobEnded(object sender, BackgroundJobEventArgs e)
        {
            var job = (IBackgroundJob)sender;
            BackgroundJobInfo info;
            lock (_sync)
            {
                // A job already removed, for example by an earlier Ended event, is ignored, so it
                // is not recorded as completed twice.
                if (_activeJobs.FindById(job.Id) == null)
                {
                    return;
                }
                info = _activeJobs.Remove(job);
                _completedJobs.Add(info);
                var pausable = job as IPausableBackgroundJob;
                if (pausable != null)
                {
                    // An ended job leaves the paused list so a later resume does not call Resume
                    // on it.
                    _pausedJobs.Remove(pausable);
                }
            }
            // Raised after the lock is released, with the info taken from the active list, so
            // handlers run without blocking other callers of the organizer.
            var handler = JobCompleted;
            if (handler != null)
            {
                handler(job, new BackgroundJobEventArgs(info));
            }
        }

        private void OnChildJobEnded(object sender, BackgroundJobEventArgs e)
        {
            var child = (IChildBackgroundJob)sender;
            lock (_sync)
            {
                // Child jobs move straight from active to completed; no JobCompleted event is
                // raised for them.
                var info = _activeJobs.RemoveChildJob(child);
                _completedJobs.AddChildJob(info);
            }
        }

        private void Resume(IEnumerable<IPausableBackgroundJob> jobs)
        {
            foreach (var job in jobs)
            {
                lock (_sync)
                {
                    // Each job is taken off the paused list under the lock but resumed outside it;
                    // a job that ended or was already resumed is skipped.
                    if (!_pausedJobs.Remove(job))
                    {
                        continue;
                    }
                }
                try
                {
                    job.Resume();
                }
                catch (Exception e)
                {
                    // A failing Resume is logged so the remaining jobs still get resumed.
                    _logger.WarnException(e, "Failed to resume job {0}", job.JobLoggingName);
                }
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        private sealed class ResumeHandle : IDisposable
        {
            private readonly BackgroundJobsOrganizer _owner;
            private List<IPausableBackgroundJob> _jobs;

            public ResumeHandle(BackgroundJobsOrganizer owner, List<IPausableBackgroundJob> jobs)
            {
                _owner = owner;
                _jobs = jobs;
            }

            public void Dispose()
            {
                // Clearing the list first makes a second Dispose do nothing.
                var jobs = _jobs;
                _jobs = null;
                if (jobs != null)
                {
                    _owner.Resume(jobs);
                }
            }
        }
    }
}
