/*
 * Parent job that runs a mountability check over every Exchange mailstore of a recovery point.
 * Creating child jobs yields one DatabaseMountabilityCheckJob per mailstore. Before the work is
 * measured, the job refuses a recovery point already mounted for writing, waits for any Exchange
 * DLL download job for the agent, and asks each child for its amount of work. The remaining
 * overrides supply what the base class needs: the metadata operations that record a mailstore's
 * check state, and the pass, fail, corruption and cancel events. After the job task completes, the
 * Exchange service is told the recovery point was checked.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Replay.Core.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Exchange;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.Exchange.MountabilityChecks;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.Utilities;
using Replay.Localization.Base.Contracts;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Mounts;

namespace Replay.Core.Implementation.Exchange.MountabilityChecks.Jobs
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "That's correct")]
    [BackgroundJobStaticInfo(BackgroundJobType.MountabilityCheckJob, IsCancelable = true, JobProgressUnitName = "percent")]
    public sealed class MountabilityCheckJob : ExchangeCheckJobBase, IMountabilityCheckJob
    {
        public MountabilityCheckJob([NotNull] MountabilityCheckJobRequest request)
            : base(request) { }

        public new MountabilityCheckJobRequest Request
        {
            get { return (MountabilityCheckJobRequest)base.Request; }
        }

        /// <summary>
        /// The check covers every volume of its recovery point that holds a mailstore.
        /// </summary>
        public string ExchangeCheckCaseId
        {
            // Joins the check case's public id, its separator and the all-volumes suffix.
            get { return ExchangeCheckCase.PubliclyAccessibleId + ExchangeCheckCase.IdSuffixSeparator + ExchangeCheckCase.AllVolumes; }
        }

        [ExternalDependency]
        public ILocalMountService LocalMountService { get; set; }

        [ExternalDependency]
        public IExchangeService ExchangeService { get; set; }

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        public override IBackgroundJobReportingComponent ReportingComponent
        {
            get
            {
                // Built on each access with the current recovery point display name.
                return ReportingComponentsFactory.CreateMountabilityCheckJobReportingComponent(this, RecoveryPointDisplayName);
            }
        }

        /// <summary>
        /// False, because each child also uses the mailstore's log and system paths and volumes,
        /// not only the database file.
        /// </summary>
        protected override bool CheckNeedsOnlyDatabasePath
        {
            get { return false; }
        }

        /// <summary>
        /// True, so the base class is asked for a writable mount.
        /// </summary>
        protected override bool CheckNeedsWritableMount
        {
            get { return true; }
        }

        /// <summary>
        /// Names the property that stores when this kind of check last ran.
        /// </summary>
        protected override string LastCheckTimestampPropertyName
        {
            get { return "LastMountabilityCheckTimestamp"; }
        }

        protected override void InitializeJobInternal()
        {
            base.InitializeJobInternal();
            Summary = SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.PerformingMountabilityCheckOnExchangeDatabase, RecoveryPointDisplayName);
        }

        protected override void JobTaskContinuation(Task antecedent)
        {
            base.JobTaskContinuation(antecedent);
            // Subscribed after the base continuation has run. When the job ends, the service gets
            // the recovery point, whether the check was forced, and whether the job has started
            // more than once; a JobStartsCount of 2 gives true.
            Ended += (_, __) => ExchangeService.OnRecoveryPointMountChecked(new RecoveryPointMountCheckedEventArgs(RecoveryPoint, Request.IsForced, Request.JobStartsCount > 1));
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's by design")]
        protected override void DetermineAmountOfWorkToDo(CancellationToken cancellationToken)
        {
            string recoveryPointId = Request.RecoveryPointId;
            // A recovery point already mounted for writing fails the job at once with a localized
            // InvalidOperationException, which is logged before being thrown.
            if (LocalMountService.IsRecoveryPointMountedForWriting(RecoveryPointsProvider.GetRecoveryPoint(recoveryPointId)))
            {
                string message = SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.RecoverypointIsAlreadyMountedForWriting, recoveryPointId);
                var exception = new InvalidOperationException(message);
                Logger.ErrorException(exception, "Recovery point mountability check failed");
                throw exception;
            }
            IBackgroundJob job = null;
            // Only the first mailstore's Exchange version selects the DLL download job. With no
            // mailstores, no job is looked up.
            var mailstoreInfo = MailstoreInfos.FirstOrDefault();
            if (mailstoreInfo != null)
            {
                // SingleOrDefault passes null when the request has no agent id and throws when it
                // has more than one.
                job = ExchangeService.GetExchangeDllDownloadJobForAgent(Request.AgentIds.SingleOrDefault(), mailstoreInfo.ExchangeServerVersion);
            }
            if (job != null)
            {
                Logger.Debug("Waiting for download MS Exchange dlls job to complete");
                // Any failure while waiting, including cancellation through the token, is only
                // logged, and the method continues.
                try
                {
                    job.Wait(cancellationToken);
                }
                catch (Exception ex)
                {
                    Logger.ErrorException(ex, "Download MS Exchange dlls job failed. Despite that we will try to continue our task");
                }
            }

            foreach (var childJob in from childJob in ChildJobs
                                     select childJob as IExchangeDatabaseCheckJob)
            {
                // Uses the job's own token, so a cancel stops asking the remaining children.
                CancellationToken.ThrowIfCancellationRequested();
                // A child that fails to measure its work is logged and skipped, so the other
                // children are still asked.
                try
                {
                    childJob.DetermineAmountOfWorkToDo();
                }
                catch (Exception e)
                {
                    Logger.ErrorException(e, "Determine amount of work to do failed for child job '{0}' for mailstore '{1}'", childJob.Id, childJob.MailstoreId);
                }
            }
        }

        protected override void CreateChildJobs()
        {
            // Creates one child per mailstore, each with its own request; no mailstores means no
            // children.
            foreach (var mailstoreInfo in MailstoreInfos)
            {
                var childRequest = new DatabaseMountabilityCheckJobRequest
                {
                    ParentBackgroundJob = this,
                    DatabaseDisplayName = string.IsNullOrEmpty(mailstoreInfo.DatabaseDisplayName) ? mailstoreInfo.DatabasePath : mailstoreInfo.DatabaseDisplayName,
                    DatabaseVolume = mailstoreInfo.DatabaseVolume,
                    DatabasePath = mailstoreInfo.MountedDatabasePath,
                    LogsPath = mailstoreInfo.MountedLogsPath,
                    LogsVolume = mailstoreInfo.LogsVolume,
                    SystemPath = mailstoreInfo.MountedSystemPath,
                    SystemVolume = mailstoreInfo.SystemVolume,
                    MailstoreId = mailstoreInfo.Id,
                    ExchangeServerVersion = mailstoreInfo.ExchangeServerVersion,
                    ProcessingError = mailstoreInfo.ProcessingError
                };
                var childJob = (IDatabaseMountabilityCheckJob)BackgroundJobInstanceBuilder.CreateJob(childRequest);
                AddChildJob(childJob);
            }
        }

        protected override void SetAttemptedCheckState(MailstoreInfo mailstoreInfo, CancellationToken cancellationToken)
        {
            // Each state change hands the mailstore and a named metadata operation to the shared
            // helper; the three setters differ only in that name.
            ChangeMailstoreCheckStatusMetadata(mailstoreInfo, "SetExchangeMountCheckAttemptedState", cancellationToken);
        }

        protected override void SetSuccessfulCheckState(MailstoreInfo mailstoreInfo, CancellationToken cancellationToken)
        {
            ChangeMailstoreCheckStatusMetadata(mailstoreInfo, "SetExchangeMountCheckPassedState", cancellationToken);
        }

        protected override void SetFailedCheckState(MailstoreInfo mailstoreInfo, CancellationToken cancellationToken)
        {
            ChangeMailstoreCheckStatusMetadata(mailstoreInfo, "SetExchangeMountCheckFailedState", cancellationToken);
        }

        protected override void NotifyMailstoreCheckSucceeded(MailstoreInfo mailstoreInfo)
        {
            // Success and plain failure events carry the mailstore name and database file. Failure
            // also adds error details built from the exception.
            EventGenerator.GenerateEvent<MountCheckPassedForMailStoreEvent, MountabilityCheckJobEventDetailsInfo>(CreateMountCheckEventDetailsInfo(mailstoreInfo));
        }

        protected override void NotifyMailstoreCheckFailed(MailstoreInfo mailstoreInfo, System.AggregateException exception)
        {
            EventGenerator.GenerateEvent<MountCheckFailedForMailStoreEvent, MountabilityCheckJobEventDetailsInfo>(CreateMountCheckEventDetailsInfo(mailstoreInfo, exception));
        }

        protected override void NotifyMailstoreCheckCanceled(MailstoreInfo mailstoreInfo)
        {
            // The cancel event uses the agent-level type and carries no mailstore fields, because
            // no mailstore is passed.
            EventGenerator.GenerateEvent<MountCheckCanceledForAgentEvent, MountabilityCheckJobEventDetailsInfo>(CreateMountCheckEventDetailsInfo());
        }
        protected override void NotifyMailstoreCorrupted(MailstoreInfo mailstoreInfo, DatabaseCheckFailedBaseException databaseCheckFailedBaseException)
        {
            // Corruption gets its own event type, with the corruption exception as its error
            // details.
            EventGenerator.GenerateEvent<MountCheckFailedForMailStoreDueToCorruptionEvent, MountabilityCheckJobEventDetailsInfo>(CreateMountCheckEventDetailsInfo(mailstoreInfo, databaseCheckFailedBaseException));
        }

        /// <summary>
        /// Both arguments are optional. Without a mailstore, only the recovery point, job id and
        /// agent ids are set; without an exception, ErrorDetails stays unset.
        /// </summary>
        private MountabilityCheckJobEventDetailsInfo CreateMountCheckEventDetailsInfo(MailstoreInfo mailstoreInfo = null, Exception exception = null)
        {
            var eventDetails = new MountabilityCheckJobEventDetailsInfo(RecoveryPointDisplayName)
            {
                JobId = Id,
                AgentIds = Request.AgentIds
            };
            if (mailstoreInfo != null)
            {
                eventDetails.MailStoreName = mailstoreInfo.DatabaseDisplayName;
                eventDetails.DatabaseFile = mailstoreInfo.DatabasePath;
            }
            if (exception != null)
            {
                eventDetails.ErrorDetails = Diagnostics.ExceptionBeautifier.CreateServerErrorForException(exception);
            }
            return eventDetails;
        }
    }
}
