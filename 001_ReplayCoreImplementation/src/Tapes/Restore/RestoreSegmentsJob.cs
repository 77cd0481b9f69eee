/*
 * Restores each tape snapshot of a backup session into a local temporary directory, verifies it,
 * and queues it for the import job. InitializeJobInternal looks up the session's backup ids.
 * DoRestore then works through them in order: it reads snapshot info, runs a NetVault restore,
 * waits for it, reads and checks the manifest, and queues a SegmentRestoreInfo. CompleteAdding
 * runs in a finally block, so the consumer's loop ends even after failure or cancellation.
 * Progress is derived in the Transferred setter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.NetVaultClient;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Tapes;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Backup;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Reporting.Contracts;

namespace Replay.Core.Implementation.Tapes.Restore
    {
    /// <summary>
    /// One restored segment: its local directory and the manifest read from it.
    /// </summary>
    public class SegmentRestoreInfo
        {
        public LocalBackupLocation Location
            {
            get;
            set;
            }

        public BackupManifest Manifest
            {
            get;
            set;
            }
        };

    [BackgroundJobStaticInfo(BackgroundJobType.TapeRestore, IsCancelable = true,
        JobProgressUnitName = "percent")]
    public sealed class RestoreSegmentsJob : TapeChildJobBase, IRestoreSegmentsJob
        {
        public RestoreSegmentsJob(RestoreSegmentsJobRequest request)
            : base(request)
            {
            }

        public new RestoreSegmentsJobRequest Request => (RestoreSegmentsJobRequest) base.Request;

        /// <summary>
        /// Gets or sets a backup helper.
        /// </summary>
        [ExternalDependency]
        public IBackupHelper BackupHelper
            {
            get;
            set;
            }

        /// <summary>
        /// True once CompleteAdding has run and the consumer has taken every queued segment.
        /// </summary>
        public bool IsCompleted => _segments.IsCompleted;

        /// <summary>
        /// Only meaningful after InitializeJobInternal has filled _backupIds.
        /// </summary>
        public int TotalSegmentCount => _backupIds.Count;

        protected override Action JobActionInternal => DoRestore;

        protected override ulong Transferred
            {
            get
                {
                return base.Transferred;
                }
            // Each bytes-transferred update becomes an overall percentage. Example: 4 segments
            // give 25 each; on segment index 2 with 300 of 600 bytes done, 50*25/100 = 12, plus
            // 2*25 = 62.
            set
                {
                base.Transferred = value;
                UInt64 segmentWorkQuanta = (UInt64)(100 / TotalSegmentCount);
                UInt64 percentDone = value * 100 / _currentSegmentSize;
                Progress = (percentDone * segmentWorkQuanta / 100) +
                    ((UInt64) _currentSegment * segmentWorkQuanta);
                }
            }

        SegmentRestoreInfo IRestoreSegmentsJob.GetNextSegmentForRestore()
            {
            try
                {
                // Blocks the caller until a segment is queued, using this job's token. A
                // completed, empty queue makes Take throw InvalidOperationException, which becomes
                // null; cancellation propagates as OperationCanceledException.
                return _segments.Take(CancellationToken);
                }
            catch (InvalidOperationException)
                {
                // Occurs when no more segments are available.
                return null;
                }
            }

        protected override void InitializeJobInternal()
            {
            // ToArray fixes the list, so the indexes and count stay the same for the whole run.
            _backupIds = TapeBackupService.GetBackupIds(Request.BackupSessionId).ToArray();
            if (!_backupIds.Any())
                throw new InvalidOperationException("No segments found for backup with session id: " +
                    Request.BackupSessionId);
            Logger.Debug("Found {0} backup segment(s)", _backupIds.Count());

            // Progress is tracked in percent, matching the job's progress unit.
            TotalWork = 100;
            }

        private void DoRestore()
            {
            try
                {
                // Segments are restored strictly in order, while the import job can work on an
                // earlier one in parallel.
                for (int i = 0; i < TotalSegmentCount; ++i)
                    {
                    SetSummary(i + 1);
                    // Cancellation is checked only at the start of each segment.
                    CancellationToken.ThrowIfCancellationRequested();
                    _currentSegment = i;

                    Status = JobStatus.Running;
                    Phase = TapeLocalization.PhaseRestoringSegment;

                    string backupId = _backupIds[i];
                    TapeBackup snapshot = NetVaultService.GetSnapshot(backupId);
                    // Must be set before the restore starts, because the Transferred setter
                    // divides by it.
                    _currentSegmentSize = snapshot.DataSize;
                    Logger.Debug("Preparing to restore snapshot (name: '{0}', date: {1}, size: {2})",
                        snapshot.Name, snapshot.CreationDate, snapshot.DataSize);

                    string backupPath = GetBackupPath(backupId);
                    Guid restoreJobId = NetVaultService.RunRestoreJob(backupId, backupPath);
                    Logger.Debug("Restoring segment to '{0}' (job id: {1})", backupPath, restoreJobId);

                    WaitNetVaultJob(restoreJobId);

                    LocalBackupLocation location = new LocalBackupLocation
                        {
                        Path = backupPath
                        };

                    Status = JobStatus.Verifying;
                    Phase = TapeLocalization.PhaseVerifyingSegment;

                    Logger.Debug("Verifying segment...");
                    var manifest = BackupHelper.GetBackupManifest(location, Request.CoreId);
                    // The manifest is read first and then passed to verification. If verification
                    // throws, the loop stops, and segments already queued stay queued.
                    BackupHelper.VerifyRestoreLocation(location, false, CancellationToken, manifest);

                    Logger.Debug("Reading segment's metadata...");

                    var result = new SegmentRestoreInfo
                        {
                        Location = location,
                        Manifest = manifest
                        };

                    _segments.Add(result);
                    }
                }
            finally
                {
                // Completing in finally unblocks the consumer's Take, which then returns null,
                // even if a restore failed or was cancelled.
                _segments.CompleteAdding();
                }
            }


        private string GetBackupPath(string backupId)
            {
            // One subdirectory per backup id under TempPath; CreateDirectory does nothing if it
            // already exists.
            var tempPath = Path.Combine(Request.TempPath, backupId);

            Directory.CreateDirectory(tempPath);

            return tempPath;
            }

        private void SetSummary(int currentSegment)
            {
            // Passes the 1-based segment number and the total count as the format arguments.
            Summary = string.Format(CultureInfo.CurrentCulture, TapeLocalization.RestoreSegmentJobSummary,
                currentSegment, TotalSegmentCount);
            }

        private readonly BlockingCollection<SegmentRestoreInfo> _segments =
                new BlockingCollection<SegmentRestoreInfo>();
        private IList<string> _backupIds;
        private int _currentSegment;
        private ulong _currentSegmentSize;
        };
    }
