/*
 * Runs an archive to tape as a parent job. It builds a backup request that writes the chosen
 * agents into the tape service's temporary folder in segments of bounded size. It then adds two
 * children, one that writes the segments and one that takes them to tape, starts both and waits
 * for their tasks. Any failure is logged and rethrown, and the job calls Cancel on every way out.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Backup.Locations;
using Replay.Core.Contracts.Tapes;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.Tapes.Backup
{
    [BackgroundJobStaticInfo(BackgroundJobType.TapeBackup, IsCancelable = true, JobProgressUnitName = "percent")]
    public sealed class TapeBackupJob : ParentBackgroundJob, ITapeBackupJob
    {
        public TapeBackupJob(TapeBackupJobRequest request)
            : base(request)
        {
        }

        public new TapeBackupJobRequest Request => (TapeBackupJobRequest)base.Request;

        /// <summary>
        /// Set from outside the job; it must be present before the job runs, since DoTapeBackup
        /// creates both children with it.
        /// </summary>
        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        /// <summary>
        /// Supplies the temporary folder that the segments are written under.
        /// </summary>
        [ExternalDependency]
        public ITapeBackupService TapeBackupService { get; set; }

        public override IBackgroundJobReportingComponent ReportingComponent => ReportingComponentsFactory.CreateTapeBackupJobReportingComponent(this);

        protected override Action JobActionInternal => DoTapeBackup;

        protected override void InitializeJobInternal()
        {
        }

        /// <summary>
        /// Both children run at the same time and find each other through this job: one writes the archive's segments
        /// into folders of their own under the temporary folder, the other takes each to tape.
        /// </summary>
        private void DoTapeBackup()
        {
            try
            {
                // The segment size cap bounds the temporary space in use, because the tape child
                // deletes each segment's folder once it is on tape.
                var backupRequest = new BackupJobRequest
                {
                    AgentIds = Request.AgentIds,
                    Location = new LocalBackupLocation { Path = TapeBackupService.TempPath },
                    MaxSegmentSizeMB = Request.MaxSegmentSizeMB
                };
                // The producer child is added first. BackupArchiveJob finds it among the parent's
                // children with Single, so exactly one child of the create-archive interface may
                // be present.
                AddChildJob(BackgroundJobInstanceBuilder.CreateJob<CreateArchiveJob>(new CreateArchiveJobRequest { ParentBackgroundJob = this, BackupJobRequest = backupRequest }));
                AddChildJob(BackgroundJobInstanceBuilder.CreateJob<BackupArchiveJob>(new BackupArchiveJobRequest { ParentBackgroundJob = this, SessionName = Request.SessionName }));
                // Checked before any child starts, so a job cancelled during setup starts nothing.
                CancellationToken.ThrowIfCancellationRequested();

                foreach (var childJob in ChildJobs)
                {
                    childJob.StartJob();
                }

                // Waits for both children. Cancellation throws OperationCanceledException, and a
                // faulted child surfaces as AggregateException; either reaches the catch below.
                Task.WaitAll(ChildJobs.Select(p => p.Task).ToArray(), CancellationToken);
            }
            catch (Exception e)
            {
                Logger.ErrorException(e, "Archive to tape failed");
                // A bare throw rethrows with the original stack trace after logging.
                throw;
            }
            finally
            {
                // Cancel is called on success as well, after both child tasks have ended.
                Cancel();
            }
        }
    }
}
