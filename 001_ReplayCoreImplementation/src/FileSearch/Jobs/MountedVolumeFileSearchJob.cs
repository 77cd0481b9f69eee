/*
 * Background child job that searches a mounted volume for files matching masks within the
 * requested locations and passes each match to a callback. Initialization builds the summary and
 * sets total work to two units per location, or two in all when there are no locations. The search
 * adds one unit before and one after each location. Directory traversal is delegated to
 * Win32.FindFilesByMultiplePatterns, which fills a shared FindFileStatistics object. A timer reads
 * that object once per second to publish the current directory as the phase and through an
 * optional notifier. Each match is counted and turned into a FoundFileInfoInternal record whose
 * path is relative to the mount point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Implementation.Win32Api.NativeTypeExtensions;
using Replay.Common.Implementation.PathExtensions;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.FileSearch;
using Replay.Core.Contracts.FileSearch.Jobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.FileSearch.Jobs
{
    [BackgroundJobStaticInfo(BackgroundJobType.MountedVolumeFileSearch, IsCancelable = true, JobProgressUnitName = "none")]
    public class MountedVolumeFileSearchJob : ChildBackgroundJob, IMountedVolumeFileSearchJob
    {
        private const int PhaseUpdateMilliseconds = 1000;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Filled by the Win32 search on the job thread while UpdatePhase reads it from the timer
        /// thread.
        /// </summary>
        private readonly FindFileStatistics _statistics;

        /// <summary>
        /// Used only for the final debug summary. It counts every match, even when no match
        /// callback is set.
        /// </summary>
        private uint _matchesCount = 0;

        public MountedVolumeFileSearchJob(MountedVolumeFileSearchJobRequest request)
            : base(request)
        {
            _statistics = new FindFileStatistics(request.VolumeMountPath);
        }

        /// <summary>
        /// Used by SearchTask for all directory traversal, so it has to be assigned before the job
        /// action runs.
        /// </summary>
        [ExternalDependency]
        public IWin32 Win32 { get; set; }

        public new MountedVolumeFileSearchJobRequest Request
        {
            get { return (MountedVolumeFileSearchJobRequest)base.Request; }
        }

        protected override Action JobActionInternal
        {
            get { return SearchTask; }
        }

        protected override void InitializeJobInternal()
        {
            var concatenatedLocations = string.Join(", ", Request.Locations);
            var locationsDescription = string.IsNullOrEmpty(concatenatedLocations)
                ? FileSearchLocalization.AllLocations
                : concatenatedLocations;

            Summary = SafeFormatter.Format(
                FileSearchLocalization.Culture,
                FileSearchLocalization.MountedVolumeFileSearchJobSummary,
                Request.VolumeImage.DisplayName,
                Request.VolumeMountPath,
                locationsDescription,
                string.Join(", ", Request.FileMasks));

            var searchLocationsCount = (ulong) Request.Locations.Count;
            // With no locations the whole volume is searched once, so it counts as one location.
            // For example, 3 locations give TotalWork 6, and none gives 2.
            var locationsForEstimation = searchLocationsCount == 0 ? 1UL : searchLocationsCount;

            Phase = FileSearchLocalization.JobPhaseWaitingToStart;
            TotalWork = locationsForEstimation * 2;
        }

        /// <summary>
        /// Returns true when no match callback is set; otherwise it returns the callback's answer
        /// to the Win32 search.
        /// </summary>
        private bool Win32SearchCallbackAdapter(Win32FindData matchData, string path)
        {
            _logger.Trace("Match: {0}", matchData.FileName);
            _matchesCount++;

            if (Request.FileMatchCallback == null)
            {
                return true;
            }

            var fullPath = Path.Combine(path, matchData.FileName);

            var fileInfoInternal = new FoundFileInfoInternal
                {
                    FileName = Request.VolumeMountPath.GetRelativePath(fullPath),
                    Id = Guid.NewGuid(),
                    LastWriteTime = matchData.LastWriteTime.ToDateTimeUtc(),
                    Length = ((long)matchData.FileSizeHigh << 32) + matchData.FileSizeLow,
                    VolumeImageId = Request.VolumeImage.Id,
                    AgentVolumeName = Request.VolumeImage.VolumeDisplayName,
                    RecoveryPointTimestamp = Request.VolumeImage.UtcCreatedTimestamp,
                };

            return Request.FileMatchCallback(fileInfoInternal);
        }

        private void SearchTask()
        {
            // When the interrupt check is true, the job returns immediately without changing its
            // status or phase.
            if (Request.IsInterrupting != null && Request.IsInterrupting())
            {
                return;
            }

            if (!Directory.Exists(Request.VolumeMountPath))
            {
                // The status is set to Interrupted before throwing when the mount path no longer
                // exists.
                Status = JobStatus.Interrupted;
                throw new DirectoryNotFoundException();
            }

            Status = JobStatus.Running;

            Phase = FileSearchLocalization.JobPhaseStarting;

            var concatenatedLocations = string.Join(", ", Request.Locations);
            var masksToLog = string.Join(", ", Request.FileMasks);

            using (NDC.Push(
                "Search: mount '{0}', locations [{1}], masks [{2}]",
                Request.VolumeMountPath,
                concatenatedLocations,
                masksToLog))
            {
                TimerCallback phaseUpdater = UpdatePhase;
                // The timer first fires after one second and then every second. It is disposed
                // when this block exits, whether the search completes or throws.
                using (new Timer(phaseUpdater, null, PhaseUpdateMilliseconds, PhaseUpdateMilliseconds))
                {
                    // An empty location list is replaced by a single empty location, so the search
                    // starts at the mount root. This matches the single location counted in the
                    // estimate.
                    foreach (var location in Request.Locations.Count == 0 ? new[] { string.Empty } : (IEnumerable<string>)Request.Locations)
                    {
                        CancellationToken.ThrowIfCancellationRequested();

                        _logger.Trace("Searching directory '{0}'", location);
                        // One unit before and one after each location, so Progress reaches
                        // TotalWork once the last location is done.
                        Progress += 1;
                        // A directory separator is appended to the search path before it is handed
                        // to the Win32 search.
                        var searchInLocationPath = Path.Combine(Request.VolumeMountPath, location).AppendDirPathSeparator();
                        Win32.FindFilesByMultiplePatterns(
                            searchInLocationPath,
                            Request.IsIncludingSubdirectories,
                            Request.FileMasks,
                            Win32SearchCallbackAdapter,
                            CancellationToken,
                            Request.Proceed,
                            _statistics);

                        Progress += 1;
                    }

                    Phase = FileSearchLocalization.JobPhaseDone;
                    _logger.Debug(
                            "Done: {0} files in {1} directories visited, found {2} matches",
                            _statistics.FilesVisited,
                            _statistics.DirectoriesVisited,
                            _matchesCount);
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread with null state. It shows the volume display name joined with the
        /// directory currently being visited, relative to the mount path.
        /// </summary>
        private void UpdatePhase(object dummy)
        {
            var location = Request.VolumeMountPath.GetRelativePath(_statistics.CurrentDirectory);
            var absLocation = Path.Combine(Request.VolumeImage.VolumeDisplayName, location);
            Phase = SafeFormatter.Format(
                FileSearchLocalization.Culture,
                FileSearchLocalization.VolumeFileSearchJobPhaseSearching,
                absLocation);

            if (Request.CurrentPhaseNotifier != null)
            {
                Request.CurrentPhaseNotifier(
                    _statistics.DirectoriesVisited,
                    _statistics.FilesVisited,
                    absLocation);
            }
        }
    }
}
