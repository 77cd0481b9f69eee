/*
 * Keeps the core's active background jobs in a single ordered linked list, with started jobs at
 * the front and pending jobs behind them, plus a separate dictionary of child jobs. Jobs enter
 * through AddAsPending, MoveToRunning places them among the running ones, and Remove takes them
 * out of the list, the id cache and the running-id list together.
 */
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Reporting.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Core.Implementation.BackgroundJobs
{
    public class ActiveBackgroundJobsOrganizer : IActiveBackgroundJobsOrganizer
    {
        /// <summary>
        /// Order matters: RunningJobs takes the first entries, so running jobs must stay ahead of
        /// every pending one.
        /// </summary>
        private readonly LinkedList<IBackgroundJob> _allJobs = new LinkedList<IBackgroundJob>();
        /// <summary>
        /// Id lookup over _allJobs; Remove must also call RemoveBy so a removed job is not
        /// returned.
        /// </summary>
        private readonly CachingReader<Guid, IBackgroundJob> _jobByIdReader;
        /// <summary>
        /// Child jobs live only here, never in _allJobs, so RunningJobs and AllJobs never include
        /// them.
        /// </summary>
        private readonly IDictionary<Guid, IChildBackgroundJob> _childJobsDictionary = new Dictionary<Guid, IChildBackgroundJob>();
        /// <summary>
        /// Only its count is used for ordering, as the length of the running prefix of _allJobs.
        /// </summary>
        private readonly IList<Guid> _runningJobs;

        public ActiveBackgroundJobsOrganizer()
        {
            _jobByIdReader = new CachingReader<Guid, IBackgroundJob>(_allJobs, j => j.Id);
            _runningJobs = new List<Guid>();
        }

        public IEnumerable<IBackgroundJob> AllJobs => _allJobs;
        public IEnumerable<BackgroundJobInfo> AllJobsInfo => _allJobs.Select(i => i.SelectInfo());
        public IEnumerable<IBackgroundJob> RunningJobs => _allJobs.Take(_runningJobs.Count);

        /// <summary>
        /// Top-level jobs win; a child job with the same id is returned only when considerChildJobs
        /// is set and no top-level job matches.
        /// </summary>
        public IBackgroundJob FindById(Guid id, bool considerChildJobs = false)
        {
            IBackgroundJob job = _jobByIdReader.GetBy(id);
            if (considerChildJobs && job == null && _childJobsDictionary.ContainsKey(id))
            {
                job = _childJobsDictionary[id];
            }
            return job;
        }

        public void AddAsPending(IBackgroundJob job)
        {
            // Inserts before the first Pending entry, so with pending jobs A, B the new job C
            // gives C, A, B; with none it goes last.
            var jobItem = _allJobs.First;
            while (jobItem != null)
            {
                if (jobItem.Value.Status == JobStatus.Pending)
                    break;
                jobItem = jobItem.Next;
            }

            if (jobItem == null)
            {
                _allJobs.AddLast(job);
            }
            else
            {
                _allJobs.AddBefore(jobItem, job);
            }
        }

        public void MoveToRunning(IBackgroundJob job)
        {
            // Taken out first so the walk below does not compare the job with itself.
            _allJobs.Remove(job);
            var jobItem = _allJobs.First;
            while (jobItem != null)
            {
                // Stops at the first entry that is unstarted, Preparing, or created no later than
                // this job; with running jobs created at 5 and 3, a job created at 4 lands between
                // them.
                if (!jobItem.Value.HasStarted || jobItem.Value.Status == JobStatus.Preparing || jobItem.Value.CreationTime <= job.CreationTime)
                    break;
                jobItem = jobItem.Next;
            }

            if (jobItem == null)
            {
                _allJobs.AddLast(job);
            }
            else
            {
                _allJobs.AddBefore(jobItem, job);
            }

            _runningJobs.Add(job.Id);
        }

        public BackgroundJobInfo Remove(IBackgroundJob job)
        {
            _runningJobs.Remove(job.Id);
            _jobByIdReader.RemoveBy(job.Id);
            _allJobs.Remove(job);
            return job.SelectInfo();
        }

        public void AddChildJob(IChildBackgroundJob childBackgroundJob)
        {
            // Dictionary.Add throws if a child job with this id is already registered.
            _childJobsDictionary.Add(childBackgroundJob.Id, childBackgroundJob);
        }

        public BackgroundJobInfo RemoveChildJob(IChildBackgroundJob childBackgroundJob)
        {
            _childJobsDictionary.Remove(childBackgroundJob.Id);
            return childBackgroundJob.SelectInfo();
        }
    }
}
