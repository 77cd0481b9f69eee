/*
 * Keeps recently completed background jobs in memory, ordered by creation time, and trims the
 * oldest once more than MaximumCompletedJobs are held. Entries not yet marked by RemoveById act as
 * a barrier to trimming, so they stay in memory until RemoveById or RemoveOlderThan clears them.
 * FindById looks in memory first, then in report storage, then optionally among child jobs.
 */
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.Reporting;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Core.Implementation.BackgroundJobs
{
    public class CompletedBackgroundJobsInfoOrganizer : ICompletedBackgroundJobsInfoOrganizer
    {
        public const int MaximumCompletedJobs = 150;
        public const int MaximumCompletedChildJobs = 300;

        /// <summary>
        /// Sorted ascending by CreationTime; Add and RemoveOlderThan both depend on this order.
        /// </summary>
        private readonly List<BackgroundJobInfo> _orderedByCreationTime = new List<BackgroundJobInfo>();
        private readonly FixedSizeQueue<BackgroundJobInfo> _recentChildJobs = new FixedSizeQueue<BackgroundJobInfo>(MaximumCompletedChildJobs);
        /// <summary>
        /// Ids added but not yet released by RemoveById; trimming stops at the first such entry.
        /// </summary>
        private readonly HashSet<Guid> _notPersistedJobGuids = new HashSet<Guid>();
        private readonly IReportsStorageService _reportsStorageService;

        public CompletedBackgroundJobsInfoOrganizer(IReportsStorageService reportsStorageService)
        {
            this._reportsStorageService = reportsStorageService;
        }

        public IEnumerable<BackgroundJobInfo> AllJobsInfo
        {
            get
            {
                // Returns the live list itself, so callers see later changes.
                return _orderedByCreationTime;
            }
        }

        public void Add(BackgroundJobInfo jobInfo)
        {
            _notPersistedJobGuids.Add(jobInfo.Id);
            bool inserted = false;
            // A job is placed before the first entry with an equal or later time, so among equal
            // times the newest addition comes first.
            for (int i = 0; i < _orderedByCreationTime.Count; ++i)
            {
                if (_orderedByCreationTime[i].CreationTime >= jobInfo.CreationTime)
                {
                    _orderedByCreationTime.Insert(i, jobInfo);
                    inserted = true;
                    break;
                }
            }

            if (!inserted)
            {
                _orderedByCreationTime.Add(jobInfo);
            }

            if (_orderedByCreationTime.Count > MaximumCompletedJobs)
            {
                // The job just added is in the set, so a match always exists.
                int firstNotPersistedJobIndex = _orderedByCreationTime.IndexOf(info => _notPersistedJobGuids.Contains(info.Id));
                // With 152 entries and the first unpersisted one at index 1, only 1 entry is
                // removed, leaving 151.
                int removedJobsCount = Math.Min(firstNotPersistedJobIndex, _orderedByCreationTime.Count - MaximumCompletedJobs);
                if (removedJobsCount > 0)
                {
                    _orderedByCreationTime.RemoveRange(0, removedJobsCount);
                }
            }
        }

        public BackgroundJobInfo FindById(Guid id, bool considerChildJobs = false)
        {
            var backgroundJobInfo = _orderedByCreationTime.FirstOrDefault(x => x.Id == id);

            if (backgroundJobInfo != null)
            {
                return backgroundJobInfo;
            }
            var jobInfoRecordBasedOnGuid = _reportsStorageService.SelectById(id);
            backgroundJobInfo = jobInfoRecordBasedOnGuid.ToBackgroundJobInfo();

            if (backgroundJobInfo != null)
            {
                return backgroundJobInfo;
            }

            // Child jobs are searched only when the in-memory list and storage both yield nothing.
            if (considerChildJobs)
            {
                backgroundJobInfo = _recentChildJobs.FirstOrDefault(x => x.Id == id);
            }

            return backgroundJobInfo;
        }

        public void RemoveOlderThan(DateTime time)
        {
            // Removes only the leading run, relying on the sort order, and ignores persisted
            // status.
            _orderedByCreationTime.RemoveRange(0, _orderedByCreationTime.TakeWhile(x => x.CreationTime < time).Count());
        }

        public void AddChildJob(BackgroundJobInfo childBackgroundJob)
        {
            _recentChildJobs.Enqueue(childBackgroundJob);
        }

        public void RemoveById(Guid jobId)
        {
            // Only clears the flag; the entry stays listed until trimmed.
            _notPersistedJobGuids.Remove(jobId);
        }
    }
}
