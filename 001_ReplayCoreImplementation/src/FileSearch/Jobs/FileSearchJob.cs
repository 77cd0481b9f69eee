/*
 * Runs a file search over an agent's recovery points by splitting it into child jobs and running
 * them one at a time. CreateChildJobs keeps the recovery points in the requested date range and
 * matches each requested location to the volume image whose root contains it. It then makes one
 * search job per volume image. NTFS volumes can be searched directly when the request allows it;
 * other volumes get a mount job followed by a search job over the mount path. SearchTask starts
 * each child in turn and waits on the shared _proceed event before each one, which is how pausing
 * works. A failed child raises an event instead of stopping the search.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.FileSearch;
using Replay.Core.Contracts.FileSearch.Jobs;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.StatusSummary;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Core.Implementation.Mounts;
using Replay.Logging;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Mounts;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Implementation.PathExtensions;
using Replay.Common.Implementation.Utilities;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;

#pragma warning disable 618

namespace Replay.Core.Implementation.FileSearch.Jobs
{
    /// <summary>
    /// Parent job for a file search request. Child jobs run in the order they were added, and they
    /// share _proceed, the phase callback and the request's match callback.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Yes, it involves many classes byt the implementations is very simple")]
    [BackgroundJobStaticInfo(BackgroundJobType.FileSearchJob, IsCancelable = true, JobProgressUnitName = "none")]
    public class FileSearchJob : ParentBackgroundJob, IFileSearchJob, IVolumeImagesUser
    {
        private static readonly ILogger _logger = LoggingManager.GetLoggerForClass();

        /// <summary>
        /// File systems supported by windows memory mapped file.
        /// Tested and supported by R&D.
        /// </summary>
        private static readonly FileSystemType[] _nativeFileSystems = {
                                                                          FileSystemType.BasicDisk,
                                                                          FileSystemType.Ntfs,
                                                                      };

        /// <summary>
        /// Each mount gets its own new GUID subfolder under this root.
        /// </summary>
        private static readonly string _mountRoot = LdmConstants.FileSearchRoot;

        /// <summary>
        /// When resuming, we will await this handle to become signaled so that we can resume.
        /// </summary>
        private readonly ManualResetEvent _proceed = new ManualResetEvent(true);

        /// <summary>
        /// Keeps the latest volume image we are searching.
        /// </summary>
        private IVolumeImage _currentVolumeImage;

        public FileSearchJob(FileSearchJobRequest request)
            : base(request)
        { }

        /// <summary>
        /// Sign-flipping comparer, so one OrderByDescending call can sort either way. With
        /// Ascending the result is newest first; with Descending it is oldest first.
        /// </summary>
        private sealed class DateTimeComparer : IComparer<DateTime>
        {
            private static readonly DateTimeComparer _ascending = new DateTimeComparer(1);
            private static readonly DateTimeComparer _descending = new DateTimeComparer(-1);

            private readonly int _augment;

            private DateTimeComparer(int augment)
            {
                // Only 1 or -1 keep the comparison a plain sign flip.
                if (augment != 1 && augment != -1)
                    throw new Microsoft.SqlServer.Management.Common.InvalidArgumentException("augment");
                

                _augment = augment;
            }

            public static DateTimeComparer Ascending => _ascending;

            public static DateTimeComparer Descending => _descending;

            public int Compare(DateTime l, DateTime r)
            {
                return _augment * Comparer<DateTime>.Default.Compare(l, r);
            }
        }

        public new FileSearchJobRequest Request => (FileSearchJobRequest)base.Request;

        public override IBackgroundJobReportingComponent ReportingComponent => ReportingComponentsFactory.CreateFileSearchJobReportingComponent(this);

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        [ExternalDependency]
        public IStatusSummaryService StatusSummaryService { get; set; }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IMetadataCacheService MetadataCacheService { get; set; }

        [ExternalDependency]
        public IFileSystemCompatibilityValidator FileSystemCompatibilityValidator { get; set; }

        public IEnumerable<string> UsedVolumeImagesIds { get; private set; }

        protected override Action JobActionInternal => SearchTask;

        /// <summary>
        /// Queries the status summary service on every read.
        /// </summary>
        private string AgentDisplayName => StatusSummaryService.SelectAgentDashboardInfo(Request.ServiceRequest.AgentId).DisplayName;

        public void PauseJob() {
            DoWithStatusLock(PauseJobInternal);
        }

        public void ResumeJob() {
            DoWithStatusLock(ResumeJobInternal);
        }

        /// <summary>
        /// Status and Phase are set before base.Cancel. UpdatePhaseFromChild then sees Canceling
        /// and stops replacing the canceling text.
        /// </summary>
        public override void Cancel() {
            Status = JobStatus.Canceling;
            Phase = FileSearchLocalization.CancelingSearch;
            base.Cancel();
        }

        /// <summary>
        /// The trailing separator lets the later StartsWith checks compare whole directory names.
        /// For example, "C:\Data\" does not match "C:\Database\".
        /// </summary>
        protected override void InitializeJobInternal() {
            // Ensure locations are ending with '\\'
            var locations = Request.ServiceRequest.Locations
                .Select(l => l.AppendDirPathSeparator()).ToList();
            Request.ServiceRequest.Locations = new Common.Contracts.CollectionDataContracts.StringCollection(locations);
            var locationsString = string.Join(", ", Request.ServiceRequest.Locations);
            // An empty location list means every location is searched, so the summary shows the
            // localized "all locations" text instead.
            var allLocationsSubstitute = string.IsNullOrEmpty(locationsString) ? FileSearchLocalization.AllLocations : locationsString;
            Summary = SafeFormatter.Format(FileSearchLocalization.Culture, FileSearchLocalization.FileSearchJobSummary, string.Join(", ", Request.ServiceRequest.FileMasks), allLocationsSubstitute, Request.ServiceRequest.FromDate, Request.ServiceRequest.ToDate, AgentDisplayName);
            Phase = FileSearchLocalization.JobPhaseInitializing;
        }

        /// <summary>
        /// Only a running job can pause. Resetting _proceed blocks SearchTask before its next
        /// child, and the children also receive the handle.
        /// </summary>
        private void PauseJobInternal() {
            if (Status == JobStatus.Running) {
                _proceed.Reset();
                Status = JobStatus.Pausing;
            }
        }

        /// <summary>
        /// Only a pausing job resumes. Status is set before the handle is signaled, so released
        /// waiters see Running.
        /// </summary>
        private void ResumeJobInternal() {
            if (Status == JobStatus.Pausing) {
                Status = JobStatus.Running;
                _proceed.Set();
            }
        }

        /// <summary>
        /// Both bounds are inclusive and are compared against the recovery point's UTC creation
        /// time.
        /// </summary>
        private bool IsRecoveryPointInDateRange(IRecoveryPoint recoveryPoint)
        {
            var utcCreateTimestamp = recoveryPoint.UtcCreateTimestamp;
            var fromDate = Request.ServiceRequest.FromDate;
            var toDate = Request.ServiceRequest.ToDate;
            return fromDate <= utcCreateTimestamp && utcCreateTimestamp <= toDate;
        }

        /// <summary>
        /// Trailing separators are trimmed from the root, and the location must continue with a
        /// separator right after the root. Example: root "C:\" becomes "C:". For "C:\Users\",
        /// character 2 is '\', so it matches, and "C:\" itself matches too. "C:Temp" does not
        /// match.
        /// </summary>
        private static bool IsMatchingRoot(string location, IVolumeImage vi)
        {
            var root = vi.VolumeDisplayName.TrimEnd('\\', '/');
            return location.Length > root.Length && location.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                (location[root.Length] == '\\' || location[root.Length] == '/');
        }

        /// <summary>
        /// Returns the first matching image, or null when none matches. Because the caller passes
        /// images sorted by longest display name first, the most specific root wins.
        /// </summary>
        private static KeyValuePair<IVolumeImage, string> BestVolumeImageForLocation(IEnumerable<IVolumeImage> volumeImages, string location)
        {
            var result = volumeImages.FirstOrDefault(vi => IsMatchingRoot(location, vi));
            return new KeyValuePair<IVolumeImage, string>(result, location);
        }

        private IEnumerable<System.Linq.IGrouping<IVolumeImage, string>> GetVolumeLocationsGroupings(IRecoveryPoint recoveryPoint)
        {
            // With no locations, each volume image becomes a group holding an empty string, which
            // means search the whole volume.
            if (!Request.ServiceRequest.Locations.Any())
                return recoveryPoint.VolumeImages.GroupBy(vi => vi, vi => string.Empty); // We search all locations - finally empty string
            
            // ... a volume image which's root is a substring of the location root.
            var volumeImagesSorted = recoveryPoint.VolumeImages.OrderByDescending(vi => vi.VolumeDisplayName.Length).ToList();
            // Locations with no matching volume in this recovery point are dropped.
            return Request.ServiceRequest.Locations.Select(l => BestVolumeImageForLocation(volumeImagesSorted, l))
                .Where(pair => pair.Key != null)
                .GroupBy(pair => pair.Key, r => r.Value);
        }

        /// <summary>
        /// NTFS volumes are searched without mounting only when the request sets IsNonMountingNtfs.
        /// </summary>
        private bool IsDirectSearch(Volume volume) {
            return volume.FileSystem == FileSystemType.Ntfs && Request.ServiceRequest.IsNonMountingNtfs;
        }

        /// <summary>
        /// A volume is suspicious if the validator rejects its file system for this core and agent,
        /// or if the file system is not in _nativeFileSystems.
        /// </summary>
        private bool IsSuspicious(Volume volume, AgentMetadata agentMetadata) {
            return !FileSystemCompatibilityValidator.IsVolumeFileSystemCompatible(
                volume, MetadataCacheService.GetCoreSummaryMetadata(), agentMetadata) ||
                    !_nativeFileSystems.Contains(volume.FileSystem);
        }

        private static string VolumeNames(IEnumerable<Volume> volumes) {
            var volumeNames = volumes.Select(v => v.DisplayName).Distinct().ToList();
            return string.Join(", ", volumeNames);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "Yes, it involves many helper classes and objects but the algorithm is very simple")]
        private void CreateChildJobs()
        {
            // The reverse-order flag picks Ascending, which with OrderByDescending lists newest
            // images first. Otherwise the oldest come first.
            var dateComparer = Request.ServiceRequest.IsReverseOrder ? DateTimeComparer.Ascending : DateTimeComparer.Descending;
            // Each recovery point gives one grouping per volume image. The grouping's key is the
            // image and its values are the absolute locations on that image.
            var groupings = RecoveryPointsProvider.QueryRecoveryPoints(Request.ServiceRequest.AgentId, false, false).Values
                .Where(IsRecoveryPointInDateRange)
                .SelectMany(GetVolumeLocationsGroupings)
                .OrderByDescending(grouping => grouping.Key.UtcCreatedTimestamp, dateComparer)
                .ToList();
            // Records every image this search will use, in search order, for IVolumeImagesUser.
            UsedVolumeImagesIds = groupings.Select(grouping => grouping.Key.Id).ToList();

            _logger.Debug("There are {0} volume images", groupings.Count);
            var suspiciousVolumes = new List<Volume>();

            // Suspicious volumes are only collected here for one combined event. They are not
            // removed from groupings.
            foreach (var grouping in groupings) {
                if (IsSuspicious(grouping.Key.VolumeMetadata, grouping.Key.Metadata)) {
                    suspiciousVolumes.Add(grouping.Key.VolumeMetadata);
                }
            }

            if (suspiciousVolumes.Any()) {
                var fileSearchNotSupportedFileSystemDetailsInfo = new FileSearchNotSupportedFileSystemDetailsInfo(
                    Request.JobId, VolumeNames(suspiciousVolumes));
                // A single event lists the distinct display names of all suspicious volumes.
                EventGenerator.GenerateEvent<FileSearchNotSupportedFileSystemEvent, FileSearchNotSupportedFileSystemDetailsInfo>(fileSearchNotSupportedFileSystemDetailsInfo);
            }

            foreach (var grouping in groupings) {
                // Checked once per image, so cancellation stops child job creation early.
                CancellationToken.ThrowIfCancellationRequested();
                var image = grouping.Key;
                // Example: for "C:\", rootLength is 3, so "C:\Users\Bob\" becomes "Users\Bob\".
                // The empty "whole volume" location stays empty.
                var rootLength = image.VolumeDisplayName.AppendDirPathSeparator().Length;
                //dry relative locations
                var locations = grouping.Select(location => string.IsNullOrEmpty(location) ? location : location.Substring(rootLength))
                    .OrderBy(location => location.Length).ToList();

                // With subdirectories included, any location under an already kept one is
                // redundant. Example: keep "Users\", drop "Users\Bob\". An empty location drops
                // all the others.
                if (Request.ServiceRequest.IsIncludingSubdirectories) {
                    // Remove trailing directories to avoid duplicates
                    var newLocations = new List<string>();
                    foreach (var location in locations) {
                        if (newLocations.Any(x => location.StartsWith(x, StringComparison.OrdinalIgnoreCase))) {
                            continue;
                        }
                        newLocations.Add(location);
                    }
                    locations = newLocations;
                }
                var agentIdsCollection = new AgentIdsCollection { image.AgentId };

                if (IsDirectSearch(image.VolumeMetadata)) {
                    CreateDirectSearchChildJob(image, locations, agentIdsCollection);
                } else {
                    CreateMountingSearchChildJobs(image, locations, agentIdsCollection);
                }
            }
        }

        /// <summary>
        /// Adds two children: the mount job first, then the search job over the same mount path.
        /// The order matters because SearchTask runs children in sequence, so the volume is mounted
        /// before the search starts.
        /// </summary>
        private void CreateMountingSearchChildJobs(IVolumeImage image, IList<string> relativeLocations, AgentIdsCollection agentIdsCollection) {
            var mountRoot = Path.Combine(_mountRoot, Guid.NewGuid().ToString());
            var mountRequest = new LocalMountVolumeImageJobRequest {
                AgentIds = agentIdsCollection,
                JobId = Guid.NewGuid(),
                ParentBackgroundJob = this,
                MountFlags = (MountType.Read).ToMountFlags(),
                DriveLetter = mountRoot,
                MountType = MountType.Read,
                VolumeImage = image
            };
            var mountJob = BackgroundJobInstanceBuilder.CreateJob<ILocalMountVolumeImageJob>(mountRequest);
            AddChildJob(mountJob);

            var searchRequest = VolumeFileSearchJobRequest<MountedVolumeFileSearchJobRequest>(image, relativeLocations,
                agentIdsCollection);
            // Must equal the mount job's DriveLetter so the search reads the mounted volume.
            searchRequest.VolumeMountPath = mountRoot;

            var job = BackgroundJobInstanceBuilder.CreateJob<MountedVolumeFileSearchJob>(searchRequest);
            // Dismounts once the search finishes, so each mount lasts only as long as its own
            // search.
            job.ContinueWith(() => Dismount(mountJob));
            AddChildJob(job);
        }

        /// <summary>
        /// Builds the request fields shared by direct and mounted searches. Each child gets a new
        /// job id, the relative locations, this job's _proceed handle and UpdatePhaseFromChild as
        /// its progress callback.
        /// </summary>
        private T VolumeFileSearchJobRequest<T>(IVolumeImage image, IList<string> relativeLocations,
            AgentIdsCollection agentIdsCollection)
            where T : AbstractVolumeFileSearchJobRequest, new() {
            var request = new T {
                AgentIds = agentIdsCollection,
                JobId = Guid.NewGuid(),
                ParentBackgroundJob = this,
                FileMatchCallback = Request.FileMatchCallback,
                VolumeImage = image,
                FileMasks = Request.ServiceRequest.FileMasks,
                Locations = new Common.Contracts.CollectionDataContracts.StringCollection(relativeLocations),
                IsIncludingSubdirectories = Request.ServiceRequest.IsIncludingSubdirectories,
                Proceed = _proceed,
                IsInterrupting = Request.IsInterrupting,
                CurrentPhaseNotifier = UpdatePhaseFromChild
            };
            return request;
        }

        /// <summary>
        /// Progress callback from a search child. It updates this job's phase and then forwards the
        /// same counters to the caller's notifier, if one is set.
        /// </summary>
        private void UpdatePhaseFromChild(uint directoriesVisited, uint filesVisited, string currentDirectory)
        {
            // A canceling job keeps its "canceling" phase text.
            if (Status == JobStatus.Canceling) {
                return;
            }
            
            Phase = SafeFormatter.Format(CultureInfo.InvariantCulture, FileSearchLocalization.FileSearchJobPhaseSearching, _currentVolumeImage.UtcCreatedTimestamp, currentDirectory);

            if (Request.CurrentPhaseNotifier != null) {
                Request.CurrentPhaseNotifier(directoriesVisited, filesVisited, currentDirectory);
            }
        }

        private static void Dismount(ILocalMountVolumeImageJob mountJob)
        {
            // LocalMount may be null, for example when the mount job did not produce a mount. In
            // that case there is nothing to dismount.
            var localMount = mountJob.LocalMount;
            if (localMount != null) {
                localMount.Dismount();
            }
        }

        private void CreateDirectSearchChildJob(IVolumeImage image, IList<string> relativeLocations, AgentIdsCollection agentIdsCollection) {
            var request = VolumeFileSearchJobRequest<DirectVolumeFileSearchJobRequest>(image, relativeLocations,
                agentIdsCollection);
            var job = BackgroundJobInstanceBuilder.CreateJob<DirectVolumeFileSearchJob>(request);
            AddChildJob(job);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Continue even if a child job has failed")]
        private void SearchTask()
        {
            CreateChildJobs();

            // WaitAny returns on cancellation or when not paused. This lets a paused job still be
            // canceled.
            var handles = new WaitHandle[] { CancellationToken.WaitHandle, _proceed };

            foreach (var childJob in ChildJobs)
            {
                WaitHandle.WaitAny(handles);
                // After waking, cancellation is rechecked so a cancel during a pause ends the
                // search instead of starting the next child.
                CancellationToken.ThrowIfCancellationRequested();
                // Mount jobs only change the phase. Search jobs first record their volume image so
                // phase updates and VolumeImageNotifier refer to it.
                if (childJob.JobType == BackgroundJobType.LocalMountRecoveryPoint) {
                    Phase = FileSearchLocalization.FileRestoreJobPhaseMounting;
                } else {
                    _currentVolumeImage = ((AbstractVolumeFileSearchJobRequest)childJob.Request).VolumeImage;
                    if (Request.VolumeImageNotifier != null) {
                        Request.VolumeImageNotifier(_currentVolumeImage);
                    }
                }
                childJob.StartJob();
                // Any exception while waiting, including cancellation, is caught here. A real
                // cancel is then rethrown by the check at the top of the next pass.
                try {
                    childJob.Wait(CancellationToken);
                }
                catch (Exception ex) {
                    _logger.WarnException(ex, "File search child job failed, continuing");
                    var fileSearchDetailsInfo = new FileSearchDetailsInfo(Request.JobId);
                    // The failure is reported under the parent job's id, and the loop moves on to
                    // the next child.
                    EventGenerator.GenerateEvent<FileSearchChildJobFailedEvent, FileSearchDetailsInfo>(fileSearchDetailsInfo);
                }
            }
        }
    }
}
