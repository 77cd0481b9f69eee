/*
 * Writes a backup as a series of on-disk segment directories under one temporary root and hands
 * each finished segment to a consumer through a blocking queue. The base backup job calls
 * OnSegmentWriteFinished after each segment. That method queues a SegmentBackupInfo, and for every
 * segment but the last it checks free space and points the request at a fresh timestamped
 * directory. The consumer pulls segments through GetNextBackupSegment, which returns null once the
 * queue is completed and drained. The sibling BackupArchiveJob under the same parent is used both
 * to wait for disk space and to be cancelled when this job fails.
 */
using System.Linq;
using Replay.Common.Contracts.Exceptions;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Tapes;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Backup.Jobs;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Utilities.Storage;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Replay.Core.Implementation.Tapes.Backup
    {
    [BackgroundJobStaticInfo(BackgroundJobType.Backup, IsCancelable = true,
        JobProgressUnitName = "bytes")]
    public sealed class CreateArchiveJob : BackupJob, ICreateArchiveJob
        {
        /// <summary>
        /// Initializes a new instance of the <see cref="CreateArchiveJob"/> class.
        /// </summary>
        /// <param name="request">Request for creating archive.</param>
        public CreateArchiveJob(CreateArchiveJobRequest request)
            : base(request.BackupJobRequest)
            {
            // The parent must hold exactly one BackupArchiveJob child, because BackupArchiveJob
            // and JobTaskContinuation look it up with Single(), which throws on zero or several.
            ParentJob = request.ParentBackgroundJob;
            // The first location is kept as the root: every segment goes in its own subdirectory
            // beneath it, while Request.Location.Path is overwritten for each segment.
            _tempPath = request.BackupJobRequest.Location.Path;
            }

        /// <summary>
        /// Gets the parent job associated with this instance.
        /// </summary>
        public IParentBackgroundJob ParentJob { get; private set; }

        /// <summary>
        /// Gets or sets a tape backup service.
        /// </summary>
        [ExternalDependency]
        public ITapeBackupService TapeBackupService
            {
            get;
            set;
            }

        public override IBackgroundJobReportingComponent ReportingComponent => null;

        /// <summary>
        /// True only after CompleteAdding has been called for the last segment and every queued
        /// segment has been taken.
        /// </summary>
        bool ICreateArchiveJob.IsCompleted => _segments.IsCompleted;

        public uint TotalImageCount => _totalImageCount;

        protected override bool IsAutoDisposed
            {
            get
                {
                return false;
                }
            }

        private BackupArchiveJob BackupArchiveJob
            {
            get
                {
                return ParentJob.ChildJobs.OfType<BackupArchiveJob>().Single();
                }
            }

        public void StartJob(BackgroundJobRequest request)
            {
            UpdateJobRequest(request);
            StartJob();
            }

        /// <summary>
        /// Blocks until a segment is queued. Take throws InvalidOperationException when the queue
        /// is completed and empty, and that is turned into null as the end-of-stream signal.
        /// Cancelling the token raises OperationCanceledException, which is not caught here.
        /// </summary>
        SegmentBackupInfo ICreateArchiveJob.GetNextBackupSegment(CancellationToken token)
            {
            try
                {
                return _segments.Take(token);
                }
            catch (InvalidOperationException)
                {
                return null;
                }
            }

        protected override void InitializeJobInternal()
            {
            // Runs before base initialization so that the first segment is written into its own
            // subdirectory rather than straight into the root.
            Request.Location.Path = GetPathForNewSegment();
            base.InitializeJobInternal();

            _totalImageCount = (uint)UsedVolumeImagesIds.Count();
            }

        protected override void OnSegmentWriteFinished(bool isLast, int imageCount)
            {
            // The post-increment numbers segments from 0, so the first is 0, the second 1, and so
            // on.
            SegmentBackupInfo segment = new SegmentBackupInfo
                {
                SegmentIndex = _segmentIndex++,
                IsLast = isLast,
                Path = Request.Location.Path,
                CoreId = CoreId,
                ProcessedImageCount = (UInt32) imageCount
                };
            // The segment must be added before CompleteAdding, since adding after completion
            // throws InvalidOperationException.
            _segments.Add(segment);
            if (isLast)
                {
                _segments.CompleteAdding();
                }
            else
                {
                // Checks the volume of the directory just written. This may block while the tape
                // job drains a segment, and it throws NotEnoughSpaceException if space is still
                // short.
                VerifyDiskSpace(Request.Location.Path);

                // The next segment gets a new timestamped directory, and the changed request is
                // passed back through UpdateJobRequest.
                Request.Location.Path = GetPathForNewSegment();
                UpdateJobRequest(Request);
                }
            }

        protected override void Dispose(bool disposing)
            {
            if (disposing)
                {
                // Segment directories still on disk are removed before the queue itself is
                // disposed.
                DeleteSegments();
                _segments.Dispose();
                }

            base.Dispose(disposing);
            }

        protected override void JobTaskContinuation(System.Threading.Tasks.Task antecedent)
            {
            base.JobTaskContinuation(antecedent);

            // Runs after the base continuation has set the final status; on failure the sibling
            // archive job is cancelled too.
            if (Status == Replay.Reporting.Contracts.JobStatus.Failed)
                {
                ParentJob.ChildJobs.OfType<BackupArchiveJob>().Single().Cancel();
                }
            }

        private void VerifyDiskSpace(string location)
            {
            IFreeSpaceRetriever freeSpaceRetriever = FreeSpaceRetrieverFactory.CreateWinApiRetriever();
            // Convert.ToUInt64 widens before multiplying, so the math is not done in int. Example:
            // MaxSegmentSizeMB 512 gives 512*1024*1024 = 536,870,912 bytes required.
            UInt64 bytesPerSegment = Convert.ToUInt64(Request.MaxSegmentSizeMB) * 1024 * 1024;

            if (bytesPerSegment > freeSpaceRetriever.GetAvailableFreeSpaceOn(location))
                {
                // We can't stop this job from writing.
                // Wait for the tape job to dump a segment instead.
                Logger.Warn("Not enough space for the next segment, will wait for tape job to be finished");

                Phase = TapeLocalization.PhaseWaitingTapeJob;

                // There is only one wait attempt; if free space is still below one segment
                // afterwards, the job throws.
                BackupArchiveJob.WaitForSegment();

                if (bytesPerSegment > freeSpaceRetriever.GetAvailableFreeSpaceOn(location))
                    {
                    throw new NotEnoughSpaceException("Not enough space for the next segment");
                    }
                }
            }

        private string GetPathForNewSegment()
            {
            // The directory name is the current UTC tick count, formatted with the invariant
            // culture so it contains only digits; two calls in the same tick would give the same
            // name.
            return Path.Combine(_tempPath, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="It's ok")]
        private void DeleteSegments()
            {
            foreach (string archivePath in ArchivePaths)
                {
                if (Directory.Exists(archivePath))
                    {
                    try
                        {
                        // The delete is recursive. Failures are only logged, so one locked
                        // directory does not stop the rest from being deleted or abort Dispose.
                        Directory.Delete(archivePath, true);
                        }
                    catch (Exception e)
                        {
                        Logger.WarnException(e, "Failed to delete segment at path '{0}'", archivePath);
                        }
                    }
                }
            }

        /// <summary>
        /// Unbounded queue shared between the writer (OnSegmentWriteFinished) and the thread
        /// calling GetNextBackupSegment.
        /// </summary>
        private readonly BlockingCollection<SegmentBackupInfo> _segments = new BlockingCollection<SegmentBackupInfo>();
        private readonly string _tempPath;
        private uint _totalImageCount;
        private uint _segmentIndex;
        };
    }
