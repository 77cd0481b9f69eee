/*
 * Keeps an in-memory registry of file searches and of restores, each keyed by the id it shares
 * with its background job. StartSearch registers a Search and then pushes a job. The job's
 * callbacks feed found files, progress and the current recovery point back into that Search, and
 * its interrupt check reads the Search's deleted flag. Status and result calls take copies from
 * the Search under its lock while the job keeps writing. StartRestoreFiles needs a search whose
 * job is set: it picks the chosen found files, groups their names by volume image and pushes a
 * restore job whose notifier raises a counter on a Restore entry.
 */
namespace Replay.Core.Implementation.FileSearch
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.FileSearch;
    using Replay.Core.Contracts.FileSearch.Jobs;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Implementation.FileSearch.Jobs;
    using Replay.Logging;
    using Replay.Reporting.Contracts;

    /// <summary>
    /// Searches for files across the recovery points of an agent (a job for each search), keeps what each search found,
    /// and restores found files into a folder of the Core.
    /// </summary>
    public class FileSearchService : IFileSearchService
    {
        /// <summary>
        /// The number of found files handed out at a time.
        /// </summary>
        public const int ResultsPageSize = 1000;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IBackgroundJobService _backgroundJobService;

        /// <summary>
        /// Entries stay until DeleteSearch removes them, and GetSearch throws KeyNotFoundException
        /// for an id that is not here.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Search> _searches = new ConcurrentDictionary<Guid, Search>();
        private readonly ConcurrentDictionary<Guid, Restore> _restores = new ConcurrentDictionary<Guid, Restore>();

        public FileSearchService(IBackgroundJobService backgroundJobService)
        {
            _backgroundJobService = backgroundJobService;
        }

        public FileSearchInfoCollection AllSearchStatuses
        {
            // Each search yields a new copy through GetInfo, so the collection does not change
            // while the jobs go on.
            get { return new FileSearchInfoCollection(_searches.Values.Select(x => x.GetInfo())); }
        }

        public void StartSearch(FileSearchRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // An empty id is replaced and written back into the request, so the caller can read
            // the id it must use in later calls.
            if (request.SearchId == Guid.Empty)
            {
                request.SearchId = Guid.NewGuid();
            }

            var search = new Search(request);
            // The search is registered before the job is pushed, so the job's callbacks and
            // callers' status queries already find it. A second request with the same id throws
            // and leaves the first search untouched.
            if (!_searches.TryAdd(request.SearchId, search))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "A search with id '{0}' already exists.", request.SearchId));
            }

            // The job reports back only through these delegates. Matches go into the search's
            // list, and the answer tells the job whether to go on. IsInterrupting turns true once
            // the search is deleted.
            var jobRequest = new FileSearchJobRequest
            {
                AgentIds = new AgentIdsCollection { request.AgentId },
                ServiceRequest = request,
                FileMatchCallback = search.AddFoundFile,
                IsInterrupting = () => search.IsDeleted,
                CurrentPhaseNotifier = search.UpdateProgress,
                VolumeImageNotifier = search.UpdateVolumeImage
            };
            // The job gets the search id, so one id names both the search and its job.
            jobRequest.JobId = request.SearchId;

            try
            {
                search.Job = _backgroundJobService.PushJobToStart(jobRequest);
            }
            catch
            {
                // If pushing the job throws, the registered search is removed before rethrowing,
                // so the same id can be used again.
                Search removed;
                _searches.TryRemove(request.SearchId, out removed);
                throw;
            }

            _logger.Info("File search '{0}' started for agent '{1}'", request.SearchId, request.AgentId);
        }

        public void PauseSearch(Guid searchId)
        {
            // Only a job that implements IFileSearchJob can be paused. For any other job, or while
            // Job is still unset, the call does nothing.
            var job = GetSearch(searchId).Job as IFileSearchJob;
            if (job != null)
            {
                job.PauseJob();
            }
        }

        public void ResumeSearch(Guid searchId)
        {
            var job = GetSearch(searchId).Job as IFileSearchJob;
            if (job != null)
            {
                job.ResumeJob();
            }
        }

        public void CancelSearch(Guid searchId)
        {
            var job = GetSearch(searchId).Job;
            // A job that is already done is left as it is, so cancelling a finished search does
            // nothing.
            if (job != null && !job.IsDone)
            {
                job.Cancel();
            }
        }

        public void DeleteSearch(Guid searchId)
        {
            Search search;
            // The search is removed first, so every later call with this id throws
            // KeyNotFoundException even while its job is still stopping.
            if (!_searches.TryRemove(searchId, out search))
            {
                throw new KeyNotFoundException(string.Format(CultureInfo.InvariantCulture, "There is no search with id '{0}'.", searchId));
            }

            // A search still running stops at its next file.
            search.IsDeleted = true;
            if (search.Job != null && !search.Job.IsDone)
            {
                search.Job.Cancel();
            }
        }

        public FileSearchInfo GetSearchStatus(Guid searchId)
        {
            return GetSearch(searchId).GetInfo();
        }

        public FoundFileInfoCollection GetSearchResults(Guid searchId, uint startIndex)
        {
            // Results are handed out in pages of ResultsPageSize. For example, startIndex 2000 on
            // a search with 2500 found files returns files 2000 to 2499, and a start past the end
            // returns an empty collection.
            return GetSearch(searchId).GetFoundFiles((int)startIndex, ResultsPageSize);
        }

        public void StartRestoreFiles(FileRestoreRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (string.IsNullOrEmpty(request.TargetPath))
            {
                throw new ArgumentException("The folder to restore the files into is not given.", nameof(request));
            }

            var search = GetSearch(request.SearchId);
            // A search whose job is not yet set, or whose job is not a parent job, cannot be
            // restored from.
            var parentJob = search.Job as IParentBackgroundJob;
            if (parentJob == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "The search '{0}' has not started.", request.SearchId));
            }

            if (request.RestoreId == Guid.Empty)
            {
                request.RestoreId = Guid.NewGuid();
            }

            // The ids are matched against every found file of the search. Duplicate ids collapse,
            // and ids that are not among the found files are dropped.
            var fileIds = new HashSet<Guid>(request.FileIds);
            // Grouping by volume image lets the restore job mount each image once. For example,
            // three chosen files in image A and one in image B give two groups.
            var filesByVolumeImage = search.GetFoundFiles(0, int.MaxValue)
                .Where(x => fileIds.Contains(x.Id))
                .GroupBy(x => x.VolumeImageId)
                .ToList();

            var restore = new Restore();
            // The restore is registered before its job is pushed, so a duplicate restore id throws
            // before any job starts.
            if (!_restores.TryAdd(request.RestoreId, restore))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "A restore with id '{0}' already exists.", request.RestoreId));
            }

            var jobRequest = new FileRestoreJobRequest
            {
                AgentIds = new AgentIdsCollection { search.GetInfo().Request.AgentId },
                FileNamesByVolumeImageId = filesByVolumeImage.ToDictionary(x => x.Key, x => x.Select(y => y.FileName).ToList()),
                TargetPath = request.TargetPath,
                FileRestoredNotifier = fileName => Interlocked.Increment(ref restore.RestoredFilesCount)
            };
            jobRequest.JobId = request.RestoreId;
            restore.Job = _backgroundJobService.PushJobToStart(jobRequest);
        }

        public uint GetRestoredFilesCount(Guid restoreId)
        {
            // The long counter is narrowed to the uint of the contract.
            return (uint)GetRestore(restoreId).RestoredFilesCount;
        }

        public void CancelRestore(Guid restoreId)
        {
            var job = GetRestore(restoreId).Job;
            if (job != null && !job.IsDone)
            {
                job.Cancel();
            }
        }

        private Search GetSearch(Guid searchId)
        {
            Search search;
            if (!_searches.TryGetValue(searchId, out search))
            {
                throw new KeyNotFoundException(string.Format(CultureInfo.InvariantCulture, "There is no search with id '{0}'.", searchId));
            }

            return search;
        }

        private Restore GetRestore(Guid restoreId)
        {
            Restore restore;
            if (!_restores.TryGetValue(restoreId, out restore))
            {
                throw new KeyNotFoundException(string.Format(CultureInfo.InvariantCulture, "There is no restore with id '{0}'.", restoreId));
            }

            return restore;
        }

        /// <summary>
        /// A search: its request, its job and what it has found so far.
        /// </summary>
        private sealed class Search
        {
            /// <summary>
            /// Guards _foundFiles and _info, which the job's callbacks write and callers read from
            /// other threads.
            /// </summary>
            private readonly object _lock = new object();
            private readonly List<FoundFileInfo> _foundFiles = new List<FoundFileInfo>();
            /// <summary>
            /// Holds the live values, and callers only ever get copies of it through GetInfo.
            /// </summary>
            private readonly FileSearchInfo _info;

            public Search(FileSearchRequest request)
            {
                // Status starts as Queued until GetInfo can copy the job's own status. StartTime
                // is the time the search was registered.
                _info = new FileSearchInfo
                {
                    Id = request.SearchId,
                    Request = request,
                    Status = JobStatus.Queued,
                    StartTime = DateTime.UtcNow
                };
            }

            public IBackgroundJob Job { get; set; }

            /// <summary>
            /// Marked volatile because DeleteSearch sets it on one thread while the job reads it on
            /// another, through IsInterrupting and AddFoundFile.
            /// </summary>
            public volatile bool IsDeleted;

            /// <summary>
            /// The file is stored even when the search has been deleted, and the false result then
            /// tells the job to stop.
            /// </summary>
            public bool AddFoundFile(FoundFileInfoInternal foundFile)
            {
                lock (_lock)
                {
                    _foundFiles.Add(foundFile);
                    _info.FilesFound = (uint)_foundFiles.Count;
                }

                return !IsDeleted;
            }

            public void UpdateProgress(uint directoriesVisited, uint filesVisited, string currentDirectory)
            {
                lock (_lock)
                {
                    _info.DirectoriesVisited = directoriesVisited;
                    _info.FilesVisited = filesVisited;
                    _info.CurrentDirectory = currentDirectory;
                }
            }

            public void UpdateVolumeImage(IVolumeImage volumeImage)
            {
                lock (_lock)
                {
                    _info.CurrentRecoveryPointTimestamp = volumeImage.UtcCreatedTimestamp;
                }
            }

            public FileSearchInfo GetInfo()
            {
                lock (_lock)
                {
                    // Status and phase are pulled from the job at each call rather than pushed by
                    // it.
                    if (Job != null)
                    {
                        _info.Status = Job.Status;
                        _info.Phase = Job.Phase;
                    }

                    // A copy is returned so that the caller's view does not change under it and
                    // can be read outside the lock.
                    return new FileSearchInfo
                    {
                        Id = _info.Id,
                        Request = _info.Request,
                        Status = _info.Status,
                        Phase = _info.Phase,
                        StartTime = _info.StartTime,
                        FilesFound = _info.FilesFound,
                        FilesVisited = _info.FilesVisited,
                        DirectoriesVisited = _info.DirectoriesVisited,
                        CurrentDirectory = _info.CurrentDirectory,
                        CurrentRecoveryPointTimestamp = _info.CurrentRecoveryPointTimestamp
                    };
                }
            }

            public FoundFileInfoCollection GetFoundFiles(int startIndex, int count)
            {
                lock (_lock)
                {
                    // Skip and Take clamp to the list, so any range is accepted. The collection is
                    // built inside the lock so that a concurrent add cannot change the list while
                    // it is being enumerated.
                    return new FoundFileInfoCollection(_foundFiles.Skip(startIndex).Take(count));
                }
            }
        }

        /// <summary>
        /// A restore of found files.
        /// </summary>
        private sealed class Restore
        {
            /// <summary>
            /// This is a public field rather than a property because Interlocked.Increment needs a
            /// ref to it.
            /// </summary>
            public long RestoredFilesCount;

            public IBackgroundJob Job { get; set; }
        }
    }
}
