/*
 * Runs an Exchange checksum check over a recovery point as a parent background job with one child
 * job per mailstore. CreateChildJobs builds a DatabaseChecksumCheckJobRequest for each mailstore.
 * Each related volume image is mounted read-only once and shared by its mailstores, and tuning
 * limits are copied from the Exchange service configuration. DetermineAmountOfWorkToDo mounts each
 * mailstore's volume images, asks each child to size its work, and registers an Ended handler that
 * reports to the Exchange service per agent. The remaining overrides map per-mailstore outcomes to
 * metadata operation names and checksum-specific events.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Exchange;
using Replay.Core.Contracts.Exchange.ChecksumChecks;
using Replay.Core.Contracts.Diagnostics;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Utilities;
using System.Collections.Generic;
using Replay.Localization.Base.Contracts;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Exchange;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.Diagnostics;

namespace Replay.Core.Implementation.Exchange.ChecksumChecks.Jobs
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "That's correct")]
    [BackgroundJobStaticInfo(BackgroundJobType.ChecksumCheck, IsCancelable = true, JobProgressUnitName = "bytes")]
    public sealed class ChecksumCheckJob : ExchangeCheckJobBase, IChecksumCheckJob
    {
        public ChecksumCheckJob(ChecksumCheckJobRequest request) : base(request)
        {
        }

        /// <summary>
        /// Narrows the base request to the checksum request type; the cast holds because the
        /// constructor only accepts a ChecksumCheckJobRequest.
        /// </summary>
        public new ChecksumCheckJobRequest Request
        {
            get { return (ChecksumCheckJobRequest)base.Request; }
        }

        public override IBackgroundJobReportingComponent ReportingComponent
        {
            // Builds a new reporting component on every read, labelled with the recovery point's
            // display name.
            get { return ReportingComponentsFactory.CreateChecksumCheckJobReportingComponent(this, RecoveryPoint.DisplayName); }
        }

        protected override bool CheckNeedsOnlyDatabasePath
        {
            get { return true; }
        }

        /// <summary>
        /// Child jobs open their volumes through MountReadOnly in CreateChildJobs, so no writable
        /// mount is asked for.
        /// </summary>
        protected override bool CheckNeedsWritableMount
        {
            get { return false; }
        }

        protected override string LastCheckTimestampPropertyName
        {
            get { return "LastChecksumCheckTimestamp"; }
        }

        [ExternalDependency]
        public IBackgroundJobInstanceBuilder BackgroundJobInstanceBuilder { get; set; }

        [ExternalDependency]
        public IExchangeService ExchangeService { get; set; }

        protected override void InitializeJobInternal()
        {
            base.InitializeJobInternal();

            // Runs after the base initialization and puts the recovery point's display name into
            // the localized job summary.
            this.Summary = SafeFormatter.Format(ExchangeLocalization.Culture, ExchangeLocalization.PerformingChecksumCheckOnExchangeDatabases, this.RecoveryPointDisplayName);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's by design")]
        protected override void DetermineAmountOfWorkToDo(CancellationToken cancellationToken)
        {

            // Once the job raises Ended, the Exchange service is told once for each agent ID in
            // the request, along with whether this was a nightly run.
            this.Ended += (_, __) => this.Request.AgentIds.ForEach(guid => this.ExchangeService.OnChecksumChecked(guid,this.Request.IsNightlyJob));

            foreach (var childJob in this.ChildJobs)
            {
                // Cancellation is checked before each child and sits outside the try, so it
                // propagates instead of being logged as a child failure.
                this.CancellationToken.ThrowIfCancellationRequested();

                var exChildJob = childJob as IExchangeDatabaseCheckJob;

                try
                {
                    // The mailstore's volume images are mounted first so the child can measure its
                    // database on them.
                    this.MountVolumeImagesForMailstore(exChildJob.MailstoreId);
                    exChildJob.DetermineAmountOfWorkToDo();
                }
                catch (Exception e)
                {
                    // A failing child does not stop the loop: the error is logged, that
                    // mailstore's images are dismounted, and the next child is sized.
                    this.Logger.ErrorException(e, "Determine amount of work to do failed for child job '{0}' for mailstore '{1}'", exChildJob.Id, exChildJob.MailstoreId);
                    this.DismountVolumeImagesForMailstore(exChildJob.MailstoreId);
                }
            }
        }

        protected override void CreateChildJobs()
        {
            // The configuration is read once, and its limits are copied into every child request.
            var exchangeServiceConfiguration = this.ExchangeService.ReadConfiguration();
            // Keyed by volume image so mailstores on the same volume reuse one read-only mount;
            // for example, three databases on one volume give one mount and three child jobs.
            var relatedVolumeImageMounts = new Dictionary<IVolumeImage, IVolumeImageReadOnlyMount>();

            foreach (var mailstoreInfo in this.MailstoreInfos)
            {
                // Single throws unless the mailstore has exactly one related volume image, which
                // stops child creation for that job.
                var relatedVolumeImage = mailstoreInfo.RelatedVolumeImages.Single();

                // Mount volume image If not mounted already
                if (!relatedVolumeImageMounts.ContainsKey(relatedVolumeImage))
                {
                    relatedVolumeImageMounts[relatedVolumeImage] = relatedVolumeImage.MountReadOnly(includePreviousWrites: false);
                }

                // The display name falls back to the database path when empty, while the child is
                // pointed at the mounted path rather than the original DatabasePath.
                var jobRequest = new DatabaseChecksumCheckJobRequest
                {
                    AgentIds = new AgentIdsCollection(this.Request.AgentIds.ToList()),
                    ParentBackgroundJob = this,
                    ExchangeServerVersion = this.ExchangeServerVersion,

                    ExchangeDatabaseDisplayName = string.IsNullOrEmpty(mailstoreInfo.DatabaseDisplayName) ? mailstoreInfo.DatabasePath : mailstoreInfo.DatabaseDisplayName,
                    ExchangeDatabasePath = mailstoreInfo.MountedDatabasePath,
                    MaxParallelChecks = exchangeServiceConfiguration.MaxParallelChecks,
                    MaxChecksumMismatches = exchangeServiceConfiguration.MaxChecksumMismatches,
                    MaxEdbExtentSize = exchangeServiceConfiguration.MaxEdbPagesExtentSize,
                    MaxParallelReads = exchangeServiceConfiguration.MaxParallelReads,
                    MaxBuffersCount = exchangeServiceConfiguration.MaxBuffersCount,
                    MailstoreId = mailstoreInfo.Id,

                    VolumeImage = relatedVolumeImage,
                    ProcessingError = mailstoreInfo.ProcessingError,
                    Mount = relatedVolumeImageMounts[relatedVolumeImage],
                };

                // The builder's result is cast to IDatabaseChecksumCheckJob, so any other job type
                // throws InvalidCastException here.
                var childJob = (IDatabaseChecksumCheckJob)this.BackgroundJobInstanceBuilder.CreateJob(jobRequest);

                this.AddChildJob(childJob);

            }
        }

        protected override void SetAttemptedCheckState(MailstoreInfo mailstoreInfo, CancellationToken cancellationToken)
        {
            // The three state setters differ only in the operation name passed to
            // ChangeMailstoreCheckStatusMetadata.
            ChangeMailstoreCheckStatusMetadata(mailstoreInfo, "SetExchangeChecksumCheckAttemptedState", cancellationToken);
        }

        protected override void SetSuccessfulCheckState(MailstoreInfo mailstoreInfo, CancellationToken cancellationToken)
        {
            ChangeMailstoreCheckStatusMetadata(mailstoreInfo, "SetExchangeChecksumCheckPassedState", cancellationToken);
        }

        protected override void SetFailedCheckState(MailstoreInfo mailstoreInfo, CancellationToken cancellationToken)
        {
            ChangeMailstoreCheckStatusMetadata(mailstoreInfo, "SetExchangeChecksumCheckFailedState", cancellationToken);
        }

        protected override void NotifyMailstoreCheckSucceeded(MailstoreInfo mailstoreInfo)
        {
            // Success and cancellation events carry the same details, with no error information.
            var eventDetailInfo = new DatabaseChecksumCheckEventDetailsInfo(mailstoreInfo.DatabasePath, 
                RecoveryPoint.DisplayName, RecoveryPoint.AgentId, Id);

            EventGenerator.GenerateEvent<ChecksumCheckFinishedForDatabaseEvent, DatabaseChecksumCheckEventDetailsInfo>(eventDetailInfo);
              
        }

        protected override void NotifyMailstoreCheckFailed(MailstoreInfo mailstoreInfo, AggregateException exception)
        {
            // Failure events also carry the aggregated exception turned into a server error.
            var eventDetailInfo = new DatabaseChecksumCheckEventDetailsInfo(mailstoreInfo.DatabasePath, 
                RecoveryPoint.DisplayName, RecoveryPoint.AgentId, Id){ErrorDetails = ExceptionBeautifier.CreateServerErrorForException(exception)};

            EventGenerator.GenerateEvent<ChecksumCheckFailedForDatabaseEvent, DatabaseChecksumCheckEventDetailsInfo>(eventDetailInfo);
        }

        protected override void NotifyMailstoreCheckCanceled(MailstoreInfo mailstoreInfo)
        {
            var eventDetailInfo = new DatabaseChecksumCheckEventDetailsInfo(mailstoreInfo.DatabasePath, 
                RecoveryPoint.DisplayName, RecoveryPoint.AgentId, Id);

            EventGenerator.GenerateEvent<ChecksumCheckCanceledForDatabaseEvent, DatabaseChecksumCheckEventDetailsInfo>(eventDetailInfo);
        }

        protected override void NotifyMailstoreCorrupted(MailstoreInfo mailstoreInfo, DatabaseCheckFailedBaseException databaseCheckFailedBaseException)
        {
            // The cast requires a ChecksumCheckFailedException; any other
            // DatabaseCheckFailedBaseException throws InvalidCastException.
            var checksumCheckFailedException = (ChecksumCheckFailedException) databaseCheckFailedBaseException;
            var checksumCheckFailedResults = checksumCheckFailedException.PageVerificationFailedResultCollection;
            var eventDetailInfo = new DatabaseChecksumCheckEventDetailsInfo(mailstoreInfo.DatabasePath, 
                RecoveryPoint.DisplayName, RecoveryPoint.AgentId, Id) {ErrorDetails = ExceptionBeautifier.CreateServerErrorForException(checksumCheckFailedException)};

            // Without page results, FailedPages stays unset and the event carries only the error
            // details.
            if (checksumCheckFailedResults != null)
            {
                Func<PageVerificationFailedResult, string> getPageLine = 
                    pf => SafeFormatter.Format(ExchangeLocalization.Culture,ExchangeLocalization.PageNumberChecksumAndExpected, pf.ExchangeServerVersion, pf.PageNumber, pf.ActualChecksum, pf.ExpectedChecksum);

                // Each failed page becomes one localized line, and the list starts with a newline;
                // two pages give "\n<page 1 line>\n<page 2 line>", and an empty collection gives
                // just "\n".
                eventDetailInfo.FailedPages = string.Format(ExchangeLocalization.Culture, "\n{0}", string.Join("\n", checksumCheckFailedResults.Select(getPageLine)));
            }

            EventGenerator.GenerateEvent<ChecksumCheckFailedForDatabaseDueToCorruptionEvent, DatabaseChecksumCheckEventDetailsInfo>(eventDetailInfo); 
        }
    }
}
