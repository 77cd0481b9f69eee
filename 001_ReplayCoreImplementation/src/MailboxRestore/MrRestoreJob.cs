/*
 * Runs a cancellable mail restore as a background job that reports progress as a percentage.
 * Initialization names the affected open databases in the summary. The job action starts the
 * restore through the mailbox restore service, then polls its status about once a second until it
 * finishes. Each poll turns item counts into progress and sets the phase text to running or
 * waiting for the user. A finished restore that carries an error message marks the job as failed.
 */
using System;
using System.Linq;
using System.Threading;

using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.MailboxRestore.Restore;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.MailboxRestore
{
    [BackgroundJobStaticInfo(BackgroundJobType.MailRestore, IsCancelable = true, JobProgressUnitName = "percent")]
    public sealed class MrRestoreJob : BackgroundJob
    {
        /// <summary>
        /// Polling interval in milliseconds; the wait also ends early if cancellation is signaled.
        /// </summary>
        internal const int PeriodBetweenRestoreStatusUpdatesInMs = 1000;

        public MrRestoreJob(MrRestoreJobRequest request) : base(request)
        {
        }

        public new MrRestoreJobRequest Request
        {
            get { return (MrRestoreJobRequest)base.Request; }
        }

        [Contracts.Utilities.ExternalDependency]
        public Contracts.MailboxRestore.IMailboxRestoreService MailboxRestoreService { get; set; }
        
        protected override Action JobActionInternal
        {
            get { return DoJobInternal; }
        }

        public override bool ShouldStartNextTry()
        {
            return false;
        }

        protected override void InitializeJobInternal()
        {
            // Only databases currently reported as open can appear in the summary. A requested
            // database ID with no open database is left out, and if none match, the name list is
            // empty.
            var allDatabases = MailboxRestoreService.GetOpenDatabases();
            // Distinct keeps a database touched by several restore objects from being listed
            // twice.
            var relatedDatabaseIds = Request.ObjectsToRestore.Select(obj => obj.DatabaseId).Distinct().ToArray();
            var databasesToProcess = allDatabases.Where(database => relatedDatabaseIds.Contains(database.Id));
            var databasesDisplayNames = string.Join(", ", databasesToProcess.Select(database => database.DisplayName).ToArray());

            Summary = MailboxRestoreLocalization.Culture.Format(
                MailboxRestoreLocalization.MailRestoreJobSummary,
                databasesDisplayNames, Request.RestoreDestination.ToLocalizedString());
        }

        private void DoJobInternal()
        {
            TotalWork = 100;

            Phase = MailboxRestoreLocalization.MailRestoreJobPreparingPhase;
            // The returned status may already be finished, in which case the polling loop below
            // never runs.
            var status = MailboxRestoreService.PerformRestore(Request, CancellationToken);
            
            // The consumers may have read actual progress even before this line was executed, which wasn't true.
            // In order to avoid this problem, sleep for 3 seconds - very unlikely that 3 actual seconds would be spent on initializing Restore stage.
            CancellationToken.WaitHandle.WaitOne(3000);
            
            while (!status.IsFinished)
            {
                CancellationToken.WaitHandle.WaitOne(PeriodBetweenRestoreStatusUpdatesInMs);
                // Checked after the wait, so a cancellation that woke the wait throws at once
                // instead of polling again.
                CancellationToken.ThrowIfCancellationRequested();
                status = MailboxRestoreService.GetRestoreStatus(Id);
                // Example: 37 of 50 items gives 0.74 * 100 = 74. Math.Max keeps a total of zero
                // from dividing by zero, giving 0 while nothing is processed.
                Progress = (ulong)((double)status.ProcessedItemsCount / Math.Max(status.TotalItemsCount, 1) * 100);
                
                if (!status.UserInteractionRequired)
                {
                    Phase = MailboxRestoreLocalization.MailRestoreJobRunningRestorePhase;
                }
                else
                {
                    // Waiting on the user raises the job status to Warning and puts the service's
                    // error message into the phase text.
                    Status = Replay.Reporting.Contracts.JobStatus.Warning;
                    Phase = string.Format(MailboxRestoreLocalization.Culture, MailboxRestoreLocalization.MailRestoreJobWaitingForUserPhase, status.ErrorMessage);
                }
            }

            // Throws if cancellation arrived during the last poll, so a cancelled restore never
            // reaches the completion steps.
            CancellationToken.ThrowIfCancellationRequested();
            
            Progress = 100;
            // An error message on the finished status turns the job into an Error, with the
            // message wrapped as a server error. Otherwise the job keeps whatever status polling
            // left.
            if (!string.IsNullOrWhiteSpace(status.ErrorMessage))
            {
                FailureReason = new WCFClientBase.ServerError(new global::MailboxRestore.Contracts.Exceptions.MRException(status.ErrorMessage));
                Status = Replay.Reporting.Contracts.JobStatus.Error;
            }
        }
    }
}
